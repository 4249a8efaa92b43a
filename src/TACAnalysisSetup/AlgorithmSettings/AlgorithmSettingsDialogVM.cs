/*
 * Dialog view model for algorithm settings: it holds the AlgorithmSettingsVM it is given and opens
 * a 700 by 600 window titled "Algorithm Settings" with only an OK button. Its view is a new
 * AlgorithmSettingsDialog each time CreateNewView is called.
 */
using System.Windows;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public class AlgorithmSettingsDialogVM : DialogVM
    {
        public AlgorithmSettingsVM Settings { get; private set; }


        public AlgorithmSettingsDialogVM(AlgorithmSettingsVM settings) : base("Algorithm Settings", new Size(700, 600), new DialogWindowOptions(DialogButton.OK))
        {
            Settings = settings;
        }

        protected override FrameworkElement CreateNewView()
        {
            return new AlgorithmSettingsDialog();
        }
    }
}
