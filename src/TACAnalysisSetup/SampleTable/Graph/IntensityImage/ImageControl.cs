/*
 * Draws the ImageVM thumbnail from the data context as a bitmap coloured by ColorMap, one pixel
 * per array cell, at the control's top-left corner. Nothing is drawn without a view model, data or
 * colour map, or with an empty array. The image is built again on each render, and a ColorMap
 * change triggers a render.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TACResources.ColorScale;

namespace TACAnalysisSetup.SampleTable.Graph.IntensityImage
{
    public class ImageControl : Control
    {
        public static readonly DependencyProperty ColorMapProperty =
            DependencyProperty.Register("ColorMap", typeof(FloatColorMap), typeof(ImageControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public FloatColorMap ColorMap
        {
            get { return (FloatColorMap)GetValue(ColorMapProperty); }
            set { SetValue(ColorMapProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var vm = DataContext as ImageVM;
            if (vm == null) return;
            var data = vm.ThumbnailData;
            var colorMap = ColorMap;

            //If there are no data to render, return
            if (data == null || colorMap == null) return;
            // The array is row-major: dimension 0 is the row count (height) and dimension 1 the
            // column count (width).
            var width = data.GetLength(1);
            var height = data.GetLength(0);

            if (width <= 0 || height <= 0) return;

            var image = ImageVM.CreateImageSource(data, colorMap);

            drawingContext.DrawImage(image, new Rect(0, 0, width, height));

            base.OnRender(drawingContext);
        }
    }
}
