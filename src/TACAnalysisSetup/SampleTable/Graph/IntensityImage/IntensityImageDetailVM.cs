/*
 * View model for the intensity-image detail dialog of one CEL file. It reads every intensity and
 * the grid size in its constructor and carries the colour scale that the view uses to colour the
 * image.
 */
using System.IO;
using System.Windows;
using TACResources;
using TACResources.ColorScale;
using TACResources.Print;
using TACResources.ViewModels;

namespace TACAnalysisSetup.SampleTable.Graph.IntensityImage
{
    public class IntensityImageDetailVM : DialogVM
    {
        public int CELWidth { get; private set; }
        public int CELHeight { get; private set; }
        public float[] AllData { get; private set; }

        public FloatColorScaleVM ColorScale { get; private set; }

        public IntensityImageDetailVM(string filePath, FloatColorScaleVM colorScale)
            : base("Intensity Image",
                new Size(830, 600),
                new DialogWindowOptions()
                {
                    Button = DialogButton.Close,
                    HandleEnterKey = false,
                    HandleEscKey = false,
                    HasDialogService = true,
                    HasWindowMinimizeButton = true,
                    HasWindowCloseButton = true
                })
        {
            ColorScale = colorScale;
            Title = Path.GetFileName(filePath);

            int celWidth, celHeight;
            // Errors from GetAllData, such as a wrong extension or unreadable dimensions,
            // propagate out of this constructor.
            AllData = ImageVM.GetAllData(filePath, out celWidth, out celHeight);
            CELWidth = celWidth;
            CELHeight = celHeight;
        }

        protected override FrameworkElement CreateNewView()
        {
            return new IntensityImageDetailView();
        }
    }
}
