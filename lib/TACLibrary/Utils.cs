/*
 * Shared helpers: number parsing fixed to an English culture, checks for characters not allowed in
 * text or file names, deriving the file and analysis kind from a CHP file name, and starting
 * external programs or deleting files with failures logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TACLibrary.Config;

namespace TACLibrary
{
    public static class Utils
    {
        /// <summary>
        /// The default forbidden set: tab, carriage return, line feed and double quote.
        /// </summary>
        private static readonly HashSet<char> _illegalCharacters = new HashSet<char> { '\t', '\r', '\n', '"' };

        /// <summary>
        /// A fixed culture makes text such as "1,234.5" parse the same on every user locale.
        /// </summary>
        public static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en-US");

        #region Parsing

        public static int? ParseInt_EN(string s)
        {
            int value;
            // Returns null instead of throwing: "12" gives 12, but "1,2" gives null because
            // Integer style allows no separators.
            return int.TryParse(s, NumberStyles.Integer, EnglishCulture, out value) ? value : (int?)null;
        }

        public static double? ParseDouble_EN(string s)
        {
            double value;
            // Float plus AllowThousands accepts "1,234.5" as 1234.5 and "1e3" as 1000; unparseable
            // text gives null.
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, EnglishCulture, out value) ? value : (double?)null;
        }

        /// <summary>
        /// Cuts the prefix only when text starts with it: prefix "x_" on "x_a" leaves "a" and
        /// returns true. Null or non-matching text stays as it is and returns false.
        /// </summary>
        public static bool TrimStart(string prefix, ref string text, StringComparison comparison)
        {
            if (text == null || !text.StartsWith(prefix, comparison))
                return false;
            text = text.Substring(prefix.Length);
            return true;
        }

        #endregion

        #region Illegal characters

        public static bool CheckForIllegalCharacter(string text, ref char illegalChar)
        {
            return CheckForIllegalCharacter(text, ref illegalChar, _illegalCharacters);
        }

        /// <summary>
        /// False, with the first illegal character found, when the text holds one of the set.
        /// </summary>
        public static bool CheckForIllegalCharacter(string text, ref char illegalChar, HashSet<char> illegalCharacters)
        {
            // Null text counts as empty and passes.
            foreach (char c in text ?? string.Empty)
            {
                if (illegalCharacters.Contains(c))
                {
                    illegalChar = c;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The characters that may not stand in a file name.
        /// </summary>
        public static HashSet<char> GetStrictIllegalCharacters()
        {
            // Each call returns a new set, so callers can change it without touching the default
            // set.
            return new HashSet<char>(_illegalCharacters) { '<', '>', ':', '/', '\\', '|', '?', '*' };
        }

        #endregion

        #region CHP types and analysis types

        /// <summary>
        /// The text between the sample name and ".chp", e.g. "rma-gene-full" for "S1.rma-gene-full.chp"; empty for "S1.chp" and CEL files.
        /// </summary>
        public static string GetChpTypeString(string fileName)
        {
            // The check ignores case, so ".CHP" also counts.
            if (!fileName.EndsWith(".chp", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            string name = fileName.Substring(0, fileName.Length - 4);
            // The first dot counts, so "S.1.x.chp" gives "1.x".
            int dot = name.IndexOf('.');
            return dot < 0 ? string.Empty : name.Substring(dot + 1);
        }

        public static ChpFileType GetChpFileType(string chpTypeString)
        {
            string s = chpTypeString ?? string.Empty;
            // Bootstrap is tested before exon, so "exon-bootstrap" is Bootstrap. Null, empty and
            // any other text fall to Gene.
            if (s.IndexOf("bootstrap", StringComparison.OrdinalIgnoreCase) >= 0)
                return ChpFileType.Bootstrap;
            if (s.IndexOf("exon", StringComparison.OrdinalIgnoreCase) >= 0)
                return ChpFileType.Exon;
            return ChpFileType.Gene;
        }

        public static IEnumerable<AnalysisType> GetSupportedAnalysisTypes(ChpFileType chpFileType)
        {
            switch (chpFileType)
            {
                case ChpFileType.Exon:
                    return new[] { AnalysisType.Exon };
                case ChpFileType.Bootstrap:
                    return new[] { AnalysisType.AlternativeSplicing };
                default:
                    return new[] { AnalysisType.ANOVA, AnalysisType.EGA, AnalysisType.Unsupervised, AnalysisType.MetaConsensus };
            }
        }

        /// <summary>
        /// Sets display order, which differs from the enum order: EGA comes before Unsupervised,
        /// and MetaConsensus, like any other value, is last at 5.
        /// </summary>
        public static int GetAnalysisTypeOrderIndex(AnalysisType analysisType)
        {
            switch (analysisType)
            {
                case AnalysisType.ANOVA: return 0;
                case AnalysisType.AlternativeSplicing: return 1;
                case AnalysisType.Exon: return 2;
                case AnalysisType.EGA: return 3;
                case AnalysisType.Unsupervised: return 4;
                default: return 5;
            }
        }

        public static string GetAnalysisTypeName(AnalysisType analysisType)
        {
            switch (analysisType)
            {
                case AnalysisType.ANOVA: return "Gene Level - Differential Expression Analysis";
                case AnalysisType.AlternativeSplicing: return "Gene + Exon - Alternative Splicing Analysis";
                case AnalysisType.Exon: return "Exon Level - Differential Expression Analysis";
                case AnalysisType.EGA: return "Exploratory Grouping Analysis";
                case AnalysisType.Unsupervised: return "Unsupervised Analysis";
                default: return "Meta Consensus Analysis";
            }
        }

        #endregion

        #region Files and programs

        /// <summary>
        /// Opens a result in the TAC viewer set in the settings ("TACViewerPath"), else with the program the shell associates with it.
        /// The viewer is another program: when it can't be started, that is logged and the result stays.
        /// </summary>
        public static void StartTACViewer(string path)
        {
            string viewer = ConfigService.Instance.GetConfigValue("TACViewerPath");
            try
            {
                if (!string.IsNullOrEmpty(viewer))
                    Process.Start(new ProcessStartInfo(viewer) { ArgumentList = { path }, UseShellExecute = false });
                else
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static void TryDelete(string path)
        {
            try
            {
                // A missing file is not an error; a failed delete is logged, not thrown.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static void OpenFilesOrFoldersInExplorer(string[] paths)
        {
            foreach (string path in paths)
            {
                // On Windows, explorer with /select highlights the item in its folder. Elsewhere,
                // the folder itself or the file's parent folder is opened by the shell. Failures
                // here reach the caller.
                if (OperatingSystem.IsWindows())
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else
                    Process.Start(new ProcessStartInfo(Directory.Exists(path) ? path : Path.GetDirectoryName(path)) { UseShellExecute = true });
            }
        }

        #endregion
    }
}
