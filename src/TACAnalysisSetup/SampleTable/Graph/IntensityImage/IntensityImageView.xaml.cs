/*
 * Code-behind for the thumbnail list of IntensityImageDialogVM. It copies the list box selection
 * to the view model and opens the selected image's detail on a double-click. It also opens
 * colour-scale configuration and prints or saves the whole list box.
 */
using System.Windows;
using System.Windows.Controls;
using TACResources;
using TACResources.Print;

namespace TACAnalysisSetup.SampleTable.Graph.IntensityImage
{
    public partial class IntensityImageView : UserControl
    {
        public IntensityImageView()
        {
            InitializeComponent();
        }

        private void Intensity_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            IntensityImageDialogVM dialog = DataContext as IntensityImageDialogVM;
            if (dialog != null && dialog.ColorScale != null)
                dialog.ColorScale.ConfigureCommand.Execute(null);
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            PrintHelper.Print(IntensityImageListBox, "TAC");
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            if (menuItem == null)
                return;

            SaveImageHelper.SaveImage(IntensityImageListBox, menuItem.Tag as string);
        }

        private void IntensityImageListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IntensityImageDialogVM vm = DataContext as IntensityImageDialogVM;
            // The live SelectedItems collection is handed over, so the view model sees the list
            // box's current selection.
            if (vm != null)
                vm.SelectedItems = IntensityImageListBox.SelectedItems;
        }

        private void Thumbnail_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a double-click opens the detail; marking it handled keeps the list box from
            // processing the click further.
            if (e.ClickCount > 1)
            {
                IntensityImageDialogVM vm = DataContext as IntensityImageDialogVM;
                if (vm != null)
                {
                    e.Handled = true;
                    vm.ShowSelectedImageDetail();
                }
            }
        }
    }
}
