/*
 * Covers two shared resource pieces: rounding a graph axis range out to nice step bounds, and the
 * table view model loading rows through an accessor. The table test uses a fake accessor that
 * exposes a single text ID column backed by a replaceable array. Swapping that array and calling
 * Reload shows how existing row objects, their indexes and the selection carry over to the new
 * data.
 */
using System.Collections.Generic;
using System.Linq;
using TACLibrary.Config;
using TACLibrary.Table;
using TACResources.Graph;
using TACResources.Table;
using Xunit;

namespace TACAnalysisSetup.Tests
{
    public class ResourcesTests
    {
        /// <summary>
        /// Each case gives the raw range, the number of steps and the expected bounds; in the
        /// first, 20..218 in 5 steps uses a step of 50, so the minimum rounds down to 0 and the
        /// maximum up to 250.
        /// </summary>
        [Theory]
        [InlineData(20, 218, 5, 0, 250)]      // step 50
        [InlineData(100, 1000, 9, 100, 1000)] // bounds already on the step stay
        [InlineData(5, 5, 5, 5, 5)]           // empty range unchanged
        public void RoundToNiceRange_WidensToNiceSteps(double min, double max, int n, double niceMin, double niceMax)
        {
            // The asserts compare to 9 decimal places, which allows for floating-point error in
            // the rounding.
            GraphRange range = GraphHelper.RoundToNiceRange(new GraphRange(min, max), n);

            Assert.Equal(niceMin, range.Min, 9);
            Assert.Equal(niceMax, range.Max, 9);
        }

        [Fact]
        public void TableVM_ReadsRowsWithIdsAndKeepsSelectionOnReload()
        {
            // Three IDs give three rows with RowIndex 0, 1 and 2, and the single ID column gives
            // one entry in AllColumns.
            FakeAccessor accessor = new FakeAccessor("S1.CEL", "S2.CEL", "S3.CEL");
            TestTableVM table = new TestTableVM { TableAccessor = accessor };
            int resets = 0, selectionChanges = 0;
            // By the end the test expects two resets, matching the Initialize and Reload calls.
            table.Collection.CollectionChanged += (s, e) => resets++;
            table.Collection.SelectionChanged += (s, e) => selectionChanges++;

            table.Initialize();
            Assert.Equal(new[] { "S1.CEL", "S2.CEL", "S3.CEL" }, table.Collection.Select(r => r.ID));
            Assert.Equal(new[] { 0, 1, 2 }, table.Collection.Select(r => r.RowIndex));
            Assert.Single(table.AllColumns);

            // Selecting the same row twice raises SelectionChanged only once, so a repeated
            // selection that changes nothing is not reported.
            table.Collection.Select(new List<RowVM> { table.Collection[1] });
            table.Collection.Select(new List<RowVM> { table.Collection[1] });
            Assert.Equal(1, selectionChanges);

            RowVM s2 = table.Collection[1];
            // S2 survives the reload, S1 and S3 disappear and S4 is new; Reload(true) is expected
            // to keep the same RowVM for S2, move it to index 0 and keep it selected.
            accessor.Ids = new[] { "S2.CEL", "S4.CEL" };
            table.Reload(true);
            Assert.Same(s2, table.Collection[0]);
            Assert.Equal(2, resets);
            Assert.Equal(new[] { "S2.CEL" }, table.Collection.SelectedRows.Select(r => r.ID));
            Assert.Equal(0, table.Collection.SelectedRows.Single().RowIndex);
        }

        /// <summary>
        /// A minimal concrete TableVM built with a default ViewerSetting and the other constructor
        /// arguments as shown.
        /// </summary>
        private class TestTableVM : TableVM
        {
            public TestTableVM()
                : base("test", new ViewerSetting(), null, null)
            {
            }
        }

        /// <summary>
        /// Acts as both the accessor and its only column: the ID column is looked up by its
        /// identifier and the accessor returns itself as that column.
        /// </summary>
        private class FakeAccessor : ITableAccessor, ITableColumn<string>
        {
            private readonly ColumnInfo _idInfo;

            public FakeAccessor(params string[] ids)
            {
                Ids = ids;
                _idInfo = new ColumnInfo(new ColumnIdentifier(IDColumnKey), "File Name", TableColumnType.Classification, TableValueType.Text, false, "g", null, false);
            }

            public string[] Ids { get; set; }
            public List<ColumnInfo> Columns => new List<ColumnInfo> { _idInfo };
            public string IDColumnKey => "id";
            public int RowCount => Ids.Length;

            /// <summary>
            /// Any identifier other than the ID column gives null, and the inverse flag is ignored;
            /// the cast through object compiles for any T but succeeds at run time only when T is
            /// string.
            /// </summary>
            public ITableColumn<T> TryGetColumn<T>(ColumnIdentifier colID, bool inverse) => colID == _idInfo.ColumnID ? (ITableColumn<T>)(object)this : null;
            public ITableColumn<T> GetColumn<T>(ColumnInfo colInfo, bool inverse) => TryGetColumn<T>(colInfo.ColumnID, inverse);

            public bool TryGetValue(int rowIndex, out string value)
            {
                // An index past the end gives null and false, so rows beyond a shortened Ids array
                // read as missing.
                value = rowIndex < Ids.Length ? Ids[rowIndex] : null;
                return value != null;
            }
        }
    }
}
