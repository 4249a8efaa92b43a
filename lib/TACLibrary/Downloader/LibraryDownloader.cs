/*
 * Downloads library and configuration files over HTTP into the library folder and reports progress
 * through StatusChanged. Download resolves the base address and walks the files in order.
 * DownloadFile streams each body to disk and calls Report at most every 200 ms, plus once at the
 * end. DownloadOrUpdateConfigurationFile reuses Download for the config file, then copies the
 * user's previous parameter values into the fetched copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using TACLibrary.Config;

namespace TACLibrary.Downloader
{
    public class LibraryDownloadStatus : EventArgs
    {
        /// <summary>0..1 over all files of the download.</summary>
        public double OverallProgress { get; set; }
        /// <summary>Size of the file being downloaded; 0 when the server does not say.</summary>
        public long TotalBytes { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>MB/s of the file being downloaded.</summary>
        public string DownloadSpeedString { get; set; }
    }

    /// <summary>
    /// Fetches library files by plain HTTP GET of &lt;NetAffxUrl&gt;/&lt;file&gt; (setting NetAffxUrl, section NetAffx)
    /// into the library folder. A file is written under a temporary name and renamed when complete.
    /// </summary>
    public class LibraryDownloader
    {
        /// <summary>
        /// One client is shared by all instances and calls, as HttpClient is meant to be reused.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();
        /// <summary>
        /// Passed to every request and every read, so cancelling aborts the current file and stops
        /// the loop.
        /// </summary>
        private readonly CancellationToken _token;

        public event EventHandler<LibraryDownloadStatus> StatusChanged;

        public LibraryDownloader(CancellationToken token)
        {
            _token = token;
        }

        /// <summary>The library files of the version that are not in libPath (the method adds none).</summary>
        public static string[] CheckForMissingFiles(TACArrayConfigVersion version, ProbesetSummarizeMethod method, string libPath)
        {
            return version.ProbesetSummarize.LibraryFiles.Where(f => !File.Exists(Path.Combine(libPath, f))).ToArray();
        }

        /// <summary>
        /// Fetches &lt;arrayType&gt;.config into the library folder, keeping the current values of the local copy's algorithm
        /// parameters (the user's saved settings); on failure the local copy stays and the error is logged.
        /// </summary>
        public static void DownloadOrUpdateConfigurationFile(string arrayType)
        {
            try
            {
                // The local copy is read before Download overwrites the file.
                TACArrayConfig local = ConfigService.Instance.GetArrayConfig(arrayType);
                new LibraryDownloader(CancellationToken.None).Download(arrayType, new[] { arrayType + TACArrayConfig.FileExtension });
                TACArrayConfig downloaded = ConfigService.Instance.GetArrayConfig(arrayType);
                // Values are merged only when both copies have algorithm settings; otherwise the
                // fetched file stays as downloaded. A null downloaded config throws here and is
                // logged below.
                if (local != null && local.AlgorithmSetting != null && downloaded.AlgorithmSetting != null)
                {
                    TACAlgorithmParameter[] localParameters = AllParameters(local.AlgorithmSetting.Parameters.Values).ToArray();
                    foreach (TACAlgorithmParameter parameter in AllParameters(downloaded.AlgorithmSetting.Parameters.Values))
                    {
                        // Parameters are matched by Key at any nesting depth. Parameters that are
                        // new in the download keep their fetched values, and local ones absent
                        // from the download are not carried over.
                        TACAlgorithmParameter kept = localParameters.FirstOrDefault(p => p.Key == parameter.Key);
                        if (kept != null) { parameter.CurrentValue = kept.CurrentValue; }
                    }
                    downloaded.Save();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Flattens nested categories depth-first, yielding each category before its children, so
        /// keys inside categories also match.
        /// </summary>
        private static IEnumerable<TACAlgorithmParameter> AllParameters(IEnumerable<TACAlgorithmParameter> parameters)
        {
            foreach (TACAlgorithmParameter parameter in parameters)
            {
                yield return parameter;
                if (parameter is CategoryParameter category)
                {
                    foreach (TACAlgorithmParameter nested in AllParameters(category.Parameters)) { yield return nested; }
                }
            }
        }

        public void Download(string arrayType, string[] files)
        {
            string baseUrl = ConfigService.Instance.GetConfigValue("NetAffxUrl", "NetAffx");
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new InvalidOperationException("No NetAffx address is set: add the setting NetAffxUrl (section NetAffx) to " + ConfigService.SettingsFile + ".");
            }
            string libPath = ConfigService.Instance.LibraryPath;
            // Files are downloaded one at a time in array order. An exception stops the loop and
            // leaves the files already fetched in place.
            for (int i = 0; i < files.Length; i++)
            {
                // Trailing slashes are trimmed so that exactly one slash separates base and name.
                // The name is percent-escaped, e.g. "a b.pgf" becomes "a%20b.pgf".
                string url = baseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(files[i]);
                string message = string.Format("Downloading {0} library file {1} ({2} of {3})", arrayType, files[i], i + 1, files.Length);
                DownloadFile(url, Path.Combine(libPath, files[i]), message, i, files.Length);
            }
        }

        private void DownloadFile(string url, string path, string message, int index, int count)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered. The call blocks the thread until then.
            using (HttpResponseMessage response = _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _token).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(string.Format("Unable to download {0}: {1} {2}", url, (int)response.StatusCode, response.ReasonPhrase));
                }
                // 0 means the size is unknown; Report then shows no progress within this file.
                long total = response.Content.Headers.ContentLength ?? 0;
                string temp = path + ".download";
                try
                {
                    using (Stream input = response.Content.ReadAsStream(_token))
                    using (FileStream output = File.Create(temp))
                    {
                        var watch = Stopwatch.StartNew();
                        byte[] buffer = new byte[81920];
                        long received = 0;
                        // Starting at -1000 makes the first chunk report at once, because elapsed
                        // minus -1000 is already at least 200.
                        long lastReport = -1000;
                        int read;
                        while ((read = input.ReadAsync(buffer, 0, buffer.Length, _token).GetAwaiter().GetResult()) > 0)
                        {
                            // A cancellation between chunks throws here, and the finally block
                            // removes the partial file.
                            _token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            received += read;
                            if (watch.ElapsedMilliseconds - lastReport >= 200)
                            {
                                lastReport = watch.ElapsedMilliseconds;
                                Report(message, index, count, total, received, watch.Elapsed.TotalSeconds);
                            }
                        }
                        // This final report sets received to total when it is known, which puts
                        // this file at 100%; e.g. file 2 of 4 ends at OverallProgress 0.5.
                        Report(message, index, count, total, total > 0 ? total : received, watch.Elapsed.TotalSeconds);
                    }
                    // Overwriting replaces an older copy only after the new one is complete.
                    File.Move(temp, path, true);
                }
                finally
                {
                    // The temp file still exists only if writing or the move failed; deleting it
                    // keeps partial downloads out of the folder.
                    if (File.Exists(temp)) { File.Delete(temp); }
                }
            }
        }

        private void Report(string message, int index, int count, long total, long received, double seconds)
        {
            // Copied to a local so that the null check and the call use the same delegate, even if
            // a handler unsubscribes in between.
            EventHandler<LibraryDownloadStatus> handler = StatusChanged;
            if (handler == null) { return; }
            // Clamped to 1 when more bytes arrive than the header stated.
            double fileProgress = total > 0 ? Math.Min(1.0, (double)received / total) : 0.0;
            // Example: index 1 of 4 with half the file read gives (1 + 0.5) / 4 = 0.375. 10485760
            // bytes in 4 s gives "2.50", and the English culture keeps the decimal point.
            handler(this, new LibraryDownloadStatus
            {
                OverallProgress = (index + fileProgress) / count,
                TotalBytes = total,
                StatusMessage = message,
                DownloadSpeedString = (seconds > 0 ? received / 1048576.0 / seconds : 0.0).ToString("0.00", Utils.EnglishCulture)
            });
        }
    }
}
