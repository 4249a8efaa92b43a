using System;
using System.Collections.Generic;
using System.Windows;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup
{
    /// <summary>The start's one window: the tabs (the New Analysis tab) and the DialogService status.</summary>
    public partial class MainWindow : Window
    {
        private readonly List<TabVM> _tabs = new List<TabVM>();

        public MainWindow()
        {
            InitializeComponent();
            _tabs.Add(new AnalysisSetupTabVM(_tabs));
            _tabs[0].IsActive = true;
            DataContext = _tabs;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogService.Instance.IsCancelling = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposing the tab stops its reanalyze thread, which would otherwise keep the process alive.
            foreach (TabVM tab in _tabs)
            {
                tab.Dispose();
            }
            base.OnClosed(e);
        }
    }
}
