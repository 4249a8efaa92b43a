/*
 * Contract for a histogram data provider: it supplies category labels and their values, and raises
 * events when the data or the selection changes.
 */
using System;

namespace TACAnalysisSetup.SampleTable.Graph.SignalHistogram
{
    public interface ISignalHistogramDataSource
    {
        event EventHandler DataUpdated;
        event EventHandler SelectionChanged;
        string[] GetCategories();
        double[] GetValues();
    }
}
