/*
 * Reads Calvin-format CEL files and turns their intensity grid into small averaged float grids and
 * frozen WPF bitmaps. The constructor loads a 200×200 thumbnail straight from the file. It records
 * the grid size, the averaged values and the raw min/max, or puts the exception message in Error.
 * The static members serve the detail view: GetAllData reads every intensity into a row-major
 * array once. The static GetViewport then downsamples any region of that array. CreateImageSource
 * colours any grid through a FloatColorMap. Both GetViewport overloads share one block-averaging
 * scheme over a buffer of whole CEL rows.
 */
using Affymetrix.Data.Calvin;
using System;
using System.IO;
using System.Linq;
using TACLibrary;
using TACResources.ViewModels;
using TACResources.Table;
using TACResources.ColorScale;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Drawing;
using System.Drawing.Imaging;

namespace TACAnalysisSetup.SampleTable.Graph.IntensityImage
{
    public class ImageVM : DisposableVM
    {
        public string FilePath { get; private set; }
        public string FileName { get; private set; }

        public int CELHeight { get; private set; }
        public int CELWidth { get; private set; }

        public string Error { get; private set; }

        public float[,] ThumbnailData { get; private set; }
        public float Min { get; private set; }
        public float Max { get; private set; }

        public int ThumbnailWidth { get; private set; }
        public int ThumbnailHeight { get; private set; }

        public RowVM Row { get; private set; }

        /// <summary>
        /// The thumbnail is loaded in the constructor, so by the time it returns either
        /// ThumbnailData, Min and Max are set or Error holds the reason they could not be.
        /// </summary>
        public ImageVM(string filePath, RowVM row)
        {
            Row = row;

            ThumbnailWidth = 200;
            ThumbnailHeight = 200;

            FilePath = filePath;
            FileName = Path.GetFileName(FilePath);

            LoadThumbnail(FilePath);
        }
        
        /// <summary>
        /// All failures, including a wrong extension or missing dimension parameters, are caught
        /// and stored in Error rather than thrown, so a bad file still yields a row view model.
        /// </summary>
        private void LoadThumbnail(string filePath)
        {
            try
            {
                if (FilePath.EndsWith(".CEL", StringComparison.OrdinalIgnoreCase) == false)
                    throw new Exception("Not a CEL file");

                using (Stream stream = File.OpenRead(FilePath))
                {
                    CalvinData calvinData = null;
                    CalvinProcessor calvinProcessor = CalvinProcessor.OpenCalvinData(stream, out calvinData);

                    // Width comes from the column count and height from the row count; if either
                    // has no value the exception below is caught and reported through Error.
                    var cols = Utils.ParseInt_EN(GetParameter(calvinData.DataHeader, "affymetrix-cel-cols"));
                    var rows = Utils.ParseInt_EN(GetParameter(calvinData.DataHeader, "affymetrix-cel-rows"));

                    if (cols.HasValue == false || rows.HasValue == false)
                        throw new Exception("Unable to determine CEL row or col count");

                    CELHeight = rows.Value;
                    CELWidth = cols.Value;

                    float min, max;
                    // The whole CEL (x=0, y=0, full width and height) is squeezed into the
                    // thumbnail size.
                    ThumbnailData = GetViewport(calvinProcessor, CELWidth, CELHeight, 0, 0, ThumbnailWidth, ThumbnailHeight, out min, out max);
                    Min = min;
                    Max = max;
                }
            }
            catch (Exception exc)
            {
                Error = exc.Message;
            }
        }

        /// <summary>
        /// Does a depth-first search: the header's own parameters first, then each parent header in
        /// order, returning the first case-insensitive name match or null if nothing is found.
        /// </summary>
        private static string GetParameter(DataHeader header, string parameterName)
        {
            if (header == null)
                return null;

            foreach (var param in header.Parameters)
                if (parameterName.Equals(param.Name, StringComparison.OrdinalIgnoreCase))
                    return param.ValueString;

            if (header.ParentDataHeaders.Count > 0)
            {
                foreach (var parentHeader in header.ParentDataHeaders)
                {
                    string str = GetParameter(parentHeader, parameterName);
                    if (str != null)
                        return str;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Averages blocks of CEL cells into one output pixel. Example: a 2560-wide CEL into 200
        /// pixels gives pxPerCol 12.8 and colMergeCount 12, so pixel 1 averages columns 12–23. When
        /// the CEL is smaller than the image, the count floors to 1 and cells repeat. Min and max
        /// are tracked over the raw cells read, not the averages.
        /// </summary>
        private float[,] GetViewport(CalvinProcessor calvinProcessor, int viewWidth, int viewHeight, int x, int y, int imageWidth, int imageHeight, out float min, out float max)
        {
            float[,] result = new float[imageHeight, imageWidth];
            // Starting at the extreme opposite values makes the first cell read replace both.
            min = float.MaxValue;
            max = float.MinValue;

            double pxPerCol = (double)viewWidth / imageWidth;
            double pxPerRow = (double)viewHeight / imageHeight;

            int colMergeCount = (int)Math.Max(1, pxPerCol);
            int rowMergeCount = (int)Math.Max(1, pxPerRow);

            int perPixelCount = (colMergeCount * rowMergeCount);

            // The cursor is disposed at the end of the block, so every read of intensities must
            // happen inside it.
            using (IDataSetCursor dataset = calvinProcessor.OpenDataSet("Default Group", "Intensity", 10000, true))
            {
                Column<float> intensityCol = (Column<float>)dataset.Columns.First(c => c.Name == "Intensity");
                int colOffset = dataset.GetColumnOffset(intensityCol);

                // Holds rowMergeCount complete CEL rows, so each block for the current output row
                // can be summed without going back to the cursor.
                float[,] buffer = new float[rowMergeCount, CELWidth];

                for (int iy = 0; iy < imageHeight; iy++)
                {
                    // Fractional steps are truncated: with pxPerRow 12.8, output row 2 starts at
                    // CEL row 25.
                    int yStart = (int)(iy * pxPerRow) + y;

                    // copy pixel row into the buffer
                    for (int ibufy = 0; ibufy < rowMergeCount; ibufy++)
                    {
                        int rowNum = yStart + ibufy;
                        // Rows past the bottom are clamped to the last row, which then counts more
                        // than once in the average.
                        if (rowNum >= CELHeight)
                            rowNum = CELHeight - 1;

                        for (int ix = 0; ix < CELWidth; ix++)
                        {
                            // Cells are addressed row-major: row 2, column 5 of a 2560-wide CEL is
                            // row 5125 of the data set.
                            dataset.Row = rowNum * CELWidth + ix;
                            float intensity = dataset.GetColumnValue_Fast(intensityCol, colOffset);

                            // track any new mins/maxes
                            if (intensity < min)
                                min = intensity;
                            if (intensity > max)
                                max = intensity;

                            buffer[ibufy, ix] = intensity;
                        }
                    }

                    for (int ix = 0; ix < imageWidth; ix++)
                    {
                        int xStart = (int)(ix * pxPerCol) + x;

                        // find the average of all the intensity values of the block we are going to merge
                        // into a single image pixel
                        float sum = 0;
                        for (int ibufy = 0; ibufy < rowMergeCount; ibufy++)
                        {
                            for (int iCol = 0; iCol < colMergeCount; iCol++)
                            {
                                int bufCol = xStart + iCol;
                                sum += buffer[ibufy, bufCol];
                            }
                        }
                        // Every pixel divides by the full block size, e.g. 12×12 = 144 cells.
                        sum /= perPixelCount;
                        result[iy, ix] = sum;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike the constructor path, errors are thrown to the caller here. The array is filled
        /// in cursor order, which gives the row-major layout that the static GetViewport indexes as
        /// row * celWidth + column.
        /// </summary>
        public static float[] GetAllData(string filePath, out int celWidth, out int celHeight)
        {
            if (filePath.EndsWith(".CEL", StringComparison.OrdinalIgnoreCase) == false)
                throw new Exception("Not a CEL file");

            using (Stream stream = File.OpenRead(filePath))
            {
                CalvinData calvinData = null;
                CalvinProcessor calvinProcessor = CalvinProcessor.OpenCalvinData(stream, out calvinData);

                var cols = Utils.ParseInt_EN(GetParameter(calvinData.DataHeader, "affymetrix-cel-cols"));
                var rows = Utils.ParseInt_EN(GetParameter(calvinData.DataHeader, "affymetrix-cel-rows"));

                if (cols.HasValue == false || rows.HasValue == false)
                    throw new Exception("Unable to determine CEL row or col count");

                celHeight = rows.Value;
                celWidth = cols.Value;

                using (IDataSetCursor dataset = calvinProcessor.OpenDataSet("Default Group", "Intensity", 10000, true))
                {
                    Column<float> intensityCol = (Column<float>)dataset.Columns.First(c => c.Name == "Intensity");
                    int colOffset = dataset.GetColumnOffset(intensityCol);

                    // Sized from the data set's row count, not from celWidth × celHeight.
                    float[] result = new float[dataset.RowCount];
                    int index = 0;
                    while (dataset.NextRow() == true)
                        result[index++] = dataset.GetColumnValue_Fast(intensityCol, colOffset);

                    return result;
                }
            }
        }

        /// <summary>
        /// Applies the same block averaging as the instance overload, but reads from the array
        /// returned by GetAllData. It offsets the region by xOffset/yOffset and does not compute
        /// min or max.
        /// </summary>
        public static float[,] GetViewport(float[] allData, int celWidth, int celHeight, int viewWidth, int viewHeight, int xOffset, int yOffset, int imageWidth, int imageHeight)
        {
            float[,] result = new float[imageHeight, imageWidth];

            double pxPerCol = (double)viewWidth / imageWidth;
            double pxPerRow = (double)viewHeight / imageHeight;

            int colMergeCount = (int)Math.Max(1, pxPerCol);
            int rowMergeCount = (int)Math.Max(1, pxPerRow);

            int perPixelCount = (colMergeCount * rowMergeCount);

            float[,] buffer = new float[rowMergeCount, celWidth];

            for (int iy = 0; iy < imageHeight; iy++)
            {
                int yStart = (int)(iy * pxPerRow) + yOffset;

                // copy pixel row into the buffer
                for (int ibufy = 0; ibufy < rowMergeCount; ibufy++)
                {
                    int rowNum = yStart + ibufy;
                    // Clamped to the last row in the same way as the instance overload.
                    if (rowNum >= celHeight)
                        rowNum = celHeight - 1;

                    for (int ix = 0; ix < celWidth; ix++)
                    {
                        float intensity = allData[rowNum * celWidth + ix];
                        buffer[ibufy, ix] = intensity;
                    }
                }

                for (int ix = 0; ix < imageWidth; ix++)
                {
                    int xStart = (int)(ix * pxPerCol) + xOffset;

                    // find the average of all the intensity values of the block we are going to merge
                    // into a single image pixel
                    float sum = 0;
                    for (int ibufy = 0; ibufy < rowMergeCount; ibufy++)
                    {
                        for (int iCol = 0; iCol < colMergeCount; iCol++)
                        {
                            int bufCol = xStart + iCol;
                            sum += buffer[ibufy, bufCol];
                        }
                    }
                    sum /= perPixelCount;
                    result[iy, ix] = sum;
                }
            }

            return result;
        }

        /// <summary>
        /// GDI call used below to release the HBITMAP handle that Bitmap.GetHbitmap allocates.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns null for an empty grid. Otherwise it paints a 24-bit GDI+ bitmap pixel by pixel
        /// through the colour map, converts it to a WPF BitmapSource and freezes it.
        /// </summary>
        public unsafe static ImageSource CreateImageSource(float[,] data, FloatColorMap colorMap)
        {
            int width = data.GetLength(1);
            int height = data.GetLength(0);

            if (width <= 0 || height <= 0)
                return null;

            BitmapSource imageSource;

            using (Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                BitmapData bitmapData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bmp.PixelFormat);
                // Rows are padded, so stride can exceed width × 3: a 201-pixel row needs 603 bytes
                // but has a stride of 604.
                int stride = bitmapData.Stride;

                byte* scan0 = (byte*)bitmapData.Scan0;
                for (int iy = 0; iy < height; iy++)
                {
                    for (int ix = 0; ix < width; ix++)
                    {
                        System.Windows.Media.Color color = colorMap.GetColor(data[iy, ix]);
                        // Format24bppRgb stores each pixel in memory as blue, green, red, hence
                        // the reversed order.
                        scan0[(ix * 3) + (iy * stride)] = color.B;
                        scan0[(ix * 3) + (iy * stride) + 1] = color.G;
                        scan0[(ix * 3) + (iy * stride) + 2] = color.R;
                    }
                }
                // The bits must be unlocked before GetHbitmap, which reads the bitmap.
                bmp.UnlockBits(bitmapData);

                IntPtr hBitmap = bmp.GetHbitmap();
                imageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                   hBitmap,
                   IntPtr.Zero,
                   Int32Rect.Empty,
                   BitmapSizeOptions.FromEmptyOptions());
                // The GDI handle is released once the BitmapSource has been built from it.
                DeleteObject(hBitmap);
            }

            // Freezing makes the source read-only and usable from threads other than the one that
            // created it.
            imageSource.Freeze();
            return imageSource;
        }
    }
}
