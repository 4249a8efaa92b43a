/*
 * Holds the data for a box plot of per-sample signal percentiles. SetData turns each sample's
 * first PercentilesInfo into a SignalBox labelled by the table row at the same position, and takes
 * the axis title from the step names. Initialize clears the plot by passing null. Each call
 * replaces Boxes and AxisTitle and raises one notification for both.
 */
using System.Collections.Generic;
using System.Linq;
using TACLibrary.Analysis;
using TACLibrary.Config;
using TACResources.Table;
using TACResources.ViewModels;

namespace TACViewerLibrary.Graph.BoxPlot
{
    public class SignalBox
    {
        public string Label { get; set; }
        public PercentilesInfo Percentiles { get; set; }
    }

    public class SignalBoxPlotVM : DisposableVM
    {
        private TableVM _table;

        public SignalBoxPlotVM(object parent, TableVM table, ViewerSetting setting)
        {
            _table = table;
        }

        public List<SignalBox> Boxes { get; private set; }

        /// <summary>The y axis title, naming the step (e.g. CEL or CHP) the values come from.</summary>
        public string AxisTitle { get; private set; }

        public void Initialize()
        {
            SetData(null);
        }

        /// <summary>Shows one box per sample, labelled with the ID of the table row in the same position.</summary>
        public void SetData(PercentilesInfoTable data)
        {
            List<SignalBox> boxes = new List<SignalBox>();
            string step = null;
            if (data != null && data.Samples != null && _table != null)
            {
                // The IDs are read once, in row order. Samples beyond the row count are labelled
                // by their 1-based position, so with five rows the sixth sample is labelled "6".
                string[] ids = _table.Collection.Select(r => r.ID).ToArray();
                for (int i = 0; i < data.Samples.Count; i++)
                {
                    PercentilesInfo info = data.Samples[i].FirstOrDefault();
                    // A sample with no entries gets no box, but later samples still label by their
                    // own index i.
                    if (info == null) continue;
                    boxes.Add(new SignalBox { Label = i < ids.Length ? ids[i] : (i + 1).ToString(), Percentiles = info });
                    // The step comes from the last added box whose Index falls within StepNames.
                    // If none does, the title stays "log2 Signal".
                    if (data.StepNames != null && info.Index < data.StepNames.Length)
                        step = data.StepNames[info.Index];
                }
            }

            Boxes = boxes;
            AxisTitle = string.IsNullOrEmpty(step) ? "log2 Signal" : string.Format("log2 Signal ({0})", step);
            OnPropertyChanged("Boxes", "AxisTitle");
        }

        protected override void OnDispose()
        {
            // Once the table is released, a later SetData finds no table and shows no boxes.
            _table = null;
            base.OnDispose();
        }
    }
}
