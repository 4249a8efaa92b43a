/*
 * A dialog view model for the signal histogram. It reads categories and values from an
 * ISignalHistogramDataSource on Initialize and again on each DataUpdated, and exposes them as
 * change-notifying properties for the view to bind. Selection changes are received but not acted
 * on. OnDispose detaches both handlers and disposes the data source when it implements
 * IDisposable, so this view model owns its source.
 */
using System;
using System.Windows;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup.SampleTable.Graph.SignalHistogram
{
    public class SignalHistogramViewModel : DialogVM, ISupportInitializeVM
    {
        private readonly ISignalHistogramDataSource _dataSource;

        public SignalHistogramViewModel(ISignalHistogramDataSource dataSource) : base("Signal Histogram", new Size(600, 400), GetDialogOptions())
        {
            _dataSource = dataSource;
            _dataSource.SelectionChanged += DataSourceOnSelectionChanged;
            _dataSource.DataUpdated += DataSourceOnDataUpdated;
        }

        private void DataSourceOnSelectionChanged(object sender, EventArgs eventArgs)
        {
        }

        private void DataSourceOnDataUpdated(object sender, EventArgs eventArgs)
        {
            LoadDataFromDataSource();
        }

        public void Initialize()
        {
            LoadDataFromDataSource();
        }

        private string[] _categories;

        public string[] Categories
        {
            get { return _categories; }
            private set { SetField(ref _categories, value, "Categories"); }
        }

        private double[] _values;

        public double[] Values
        {
            get { return _values; }
            private set { SetField(ref _values, value, "Values"); }
        }

        /// <summary>
        /// Categories are set before Values in two separate property changes, so for a moment a
        /// listener can see new categories with old values of a different length.
        /// </summary>
        private void LoadDataFromDataSource()
        {
            Categories = _dataSource.GetCategories();
            Values = _dataSource.GetValues();
        }

        private static DialogWindowOptions GetDialogOptions()
        {
            return new DialogWindowOptions()
            {
                Button = DialogButton.OKCancel,
                HandleEnterKey = false,
                HandleEscKey = false,
                HasDialogService = true,
                HasWindowMinimizeButton = true,
                HasWindowCloseButton = true
            };
        }

        protected override FrameworkElement CreateNewView() => new SignalHistogramView();

        protected override void OnDispose()
        {
            _dataSource.SelectionChanged -= DataSourceOnSelectionChanged;
            _dataSource.DataUpdated -= DataSourceOnDataUpdated;
            (_dataSource as IDisposable)?.Dispose();
        }
    }
}
