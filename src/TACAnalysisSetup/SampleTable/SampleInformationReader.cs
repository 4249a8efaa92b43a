/*
 * Fills attribute columns of a sample table with acquisition details read from each row's CEL or
 * CHP file header. For every row, GetInformation opens the file and FindParameters walks the data
 * header and its parent headers for a fixed list of lowercase parameter names, returning
 * display-name and value pairs. Missing columns are created as they are met, values are set
 * without per-value callbacks, and the table raises its column and table change events once at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Affymetrix.Data.Calvin;
using TACLibrary.Calvin;

namespace TACAnalysisSetup.SampleTable
{
    public static class SampleInformationReader
    {
        public static void LoadSampleInfo(SampleTableVM table)
        {
            // An empty table returns before any dialog scope is opened or any event is raised.
            if (table.Rows.Count == 0) return;

            bool anyValuesSet = false;
            bool anyColumnsAdded = false;
            using (TACResources.DialogService.Instance.Begin(false))
            {
                try
                {
                    // Each pair maps a header parameter name, written in lowercase because header
                    // names are lower-cased before matching, to the column name shown in the
                    // table.
                    var options = new List<Tuple<string, string>>();
                    options.Add(new Tuple<string, string>("affymetrix-plate-barcode", "(plate barcode)"));
                    options.Add(new Tuple<string, string>("affymetrix-scanner-serialnumber", "(scanner serial number)"));
                    options.Add(new Tuple<string, string>("affymetrix-file-creator", "(file creator)"));
                    options.Add(new Tuple<string, string>("affymetrix-scan-date", "(scan date)"));
                    options.Add(new Tuple<string, string>("affymetrix-scanner-id", "(scanner id)"));
                    options.Add(new Tuple<string, string>("affymetrix-scanner-type", "(scanner type)"));
                    options.Add(new Tuple<string, string>("affymetrix-scanner-operator", "(scanner operator)"));
                    options.Add(new Tuple<string, string>("affymetrix-fluidics-serial-number", "(fluidic serial number)"));

                    // An exception from any file stops the loop; rows already processed keep their
                    // values, and the finally block still announces them.
                    foreach (var row in table.Rows)
                    {
                        var infoPairs = GetInformation(row.FilePath, options);
                        foreach (var info in infoPairs)
                        {
                            AttributeColumnVM col;
                            // Columns are looked up by display name, so a column created for the
                            // first row is reused for the rest.
                            if (!table.AttributeColumns.TryGetValue(info.Item1, out col))
                            {
                                col = table.AddAttributeColumn(info.Item1, false);
                                anyColumnsAdded = true;
                            }

                            string val = info.Item2;
                            switch (info.Item1)
                            {
                                case "(scan date)":
                                    val = GetScanDate(val);
                                    break;
                            }

                            // False skips the row's per-value callback; the table is told once in
                            // the finally block instead.
                            row.SetAttributeValue(col, val, false);
                            anyValuesSet = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    TACResources.DialogService.Instance.ShowException(ex, "Load Sample Information Error", ex.Message);
                }
                finally
                {
                    // Raised only when something changed, including after a failure, so partial
                    // results from earlier rows still show up.
                    if (anyColumnsAdded) table.RaiseAttributeColumnsChanged();
                    if (anyValuesSet) table.RaiseTableChangedEvent();
                }
            }
        }

        private static string GetScanDate(string scanDateString)
        {
            // Null, empty or non-matching strings come back unchanged; a match keeps only the
            // year, month and day as written, with no time-zone conversion, since Z is matched as
            // a literal character.
            if (string.IsNullOrEmpty(scanDateString)) return scanDateString;

            DateTime dt;
            if (DateTime.TryParseExact(scanDateString, "yyyy-MM-ddTHH:mm:ssZ", null, DateTimeStyles.None, out dt))
                return dt.ToString("yyyy-MM-dd");

            return scanDateString;
        }

        private static List<Tuple<string, string>> GetInformation(string celOrChpFilePath, List<Tuple<string, string>> parametersToFind)
        {
            // Copied because FindParameters removes entries as they are found, and the caller
            // reuses the same list for every row.
            parametersToFind = new List<Tuple<string, string>>(parametersToFind);
            var result = new List<Tuple<string, string>>();
            using (Stream stream = File.OpenRead(celOrChpFilePath))
            {
                CalvinData data;
                CalvinProcessor.OpenCalvinData(stream, out data);
                FindParameters(data.DataHeader, parametersToFind, result);
            }
            return result;
        }

        private static void FindParameters(DataHeader header, List<Tuple<string, string>> parametersToFind, List<Tuple<string, string>> result)
        {
            if (header == null) return;
            // This header's parameters are checked before any parent's, so the nearest header wins
            // when a name appears at several levels.
            foreach (var param in header.Parameters)
            {
                if (param.Name == null) continue;

                string lowerCaseParamName = param.Name.ToLower();
                for (int j = 0; j < parametersToFind.Count; j++)
                {
                    var pair = parametersToFind[j];
                    if (pair.Item1 == lowerCaseParamName)
                    {
                        // Result order follows the header's parameter order, not the order of the
                        // options list.
                        result.Add(new Tuple<string, string>(pair.Item2, param.ValueString));

                        // Removing the match means each name is reported at most once, and parent
                        // headers never add a second value for it.
                        parametersToFind.RemoveAt(j--);
                        if (parametersToFind.Count == 0) return;

                        break;
                    }
                }
            }

            //Search parents recursively
            if (header.ParentDataHeaders != null)
            {
                // Parents are searched depth-first with the same shrinking list, stopping as soon
                // as every name has been found.
                foreach (DataHeader parent in header.ParentDataHeaders)
                {
                    FindParameters(parent, parametersToFind, result);
                    if (parametersToFind.Count == 0) return;
                }
            }
        }
    }
}
