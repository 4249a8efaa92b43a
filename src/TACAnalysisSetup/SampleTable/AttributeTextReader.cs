/*
 * Reads a tab-delimited file, or a comma-delimited one when the path ends in .csv, into a map from
 * lower-cased first-column file name to that row's column-name-to-value pairs. The first line
 * whose first field is not a comment supplies the column names, and column 0 holds the file name.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic.FileIO;

namespace TACAnalysisSetup.SampleTable
{
    public static class AttributeTextReader
    {
        public static Dictionary<string, Dictionary<string, string>> Read(string filePath)
        {
            var delimiter = "\t";

            if (filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                delimiter = ",";
            }

            Dictionary<string, Dictionary<string, string>> fileNameToAttributesMap = new Dictionary<string, Dictionary<string, string>>();
            using (var parser = new TextFieldParser(filePath))
            {
                parser.CommentTokens = new string[] { "#" };
                parser.SetDelimiters(new string[] { delimiter });
                parser.HasFieldsEnclosedInQuotes = true;

                string[] headers = parser.ReadFields();
                // Keeps reading until the first field does not start with #, so the header is the
                // first line that is not a comment.
                while (headers != null && headers.Length > 0 && headers[0].StartsWith("#")) //Skip past commented lines that might exist at the top.
                    headers = parser.ReadFields();

                // With fewer than two columns there are no attribute columns, so an empty map is
                // returned.
                if (headers != null && headers.Length > 1)
                {
                    while (!parser.EndOfData)
                    {
                        string[] values = parser.ReadFields();
                        // Rows with fewer fields than the header are skipped; fields past the
                        // header count are never read by the loop below.
                        if (values.Length == 0 || values.Length < headers.Length) //Skip invalid lines
                            continue;

                        string fileName = values[0];
                        if (string.IsNullOrEmpty(fileName)) continue;
                        fileName = fileName.ToLower();

                        var attributes = new Dictionary<string, string>();
                        // Because keys are lower-cased, a later row whose file name differs only
                        // in case replaces the earlier row's attributes entirely.
                        fileNameToAttributesMap[fileName] = attributes;
                        for (int i = 1; i < headers.Length; i++)
                        {
                            string val = values[i];
                            string col = headers[i];
                            // Empty cells and unnamed columns are left out, so a missing key means
                            // no value.
                            if (string.IsNullOrEmpty(col) || string.IsNullOrEmpty(val)) continue;

                            attributes[col] = val;
                        }
                    }
                }
            }

            return fileNameToAttributesMap;
        }
    }
}
