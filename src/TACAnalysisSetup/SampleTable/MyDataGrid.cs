/*
 * DataGrid that logs and swallows any exception thrown while committing an edit, so a failed
 * commit does not propagate out of the command handler.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using TACLibrary;
using TACResources;

namespace TACAnalysisSetup.SampleTable
{
    class MyDataGrid : DataGrid
    {
        protected override void OnExecutedCommitEdit(ExecutedRoutedEventArgs e)
        {
            try
            {
                base.OnExecutedCommitEdit(e);
            }
            catch (Exception ex)
            {
                Logger.Log("DataGrid OnExecutedCommitEdit Error occurred.");
                Logger.LogException(ex);
                return;
            }
        }
    }
}
