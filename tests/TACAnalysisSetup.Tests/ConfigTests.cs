/*
 * Tests configuration and library download code against the shared ConfigService.Instance, whose
 * library folder and settings file persist across tests. CopyExample copies the example config
 * from stubs/netaffx, found by NetAffxFolder, into the library folder under a chosen array type
 * and loads it, so tests that edit and save a config use their own type names. The download test
 * starts an HttpListener on a port found by FreePort, answers it from a background thread running
 * Serve, and points the NetAffxUrl setting at it. Its finally block stops the listener, which
 * makes Serve's GetContext throw and the thread return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using TACLibrary.Config;
using TACLibrary.Downloader;
using Xunit;

namespace TACAnalysisSetup.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Array type the example config is copied under, and the name Serve uses to find the
        /// config it returns.
        /// </summary>
        private const string ExampleType = "TAC-Test-Array";

        [Fact]
        public void ArrayConfig_KnownTypeInFileOrder_UnknownTypeNullOrThrows()
        {
            TACArrayConfig config = CopyExample(ExampleType);

            // Versions are expected in file order, newest first: r2 carries the later UTC
            // timestamp.
            Assert.Equal(new[] { "r2", "r1" }, config.Versions.Select(v => v.Version));
            Assert.True(config.Versions[0].TimestampUTC > config.Versions[1].TimestampUTC);
            Assert.Equal(DateTimeKind.Utc, config.Versions[0].TimestampUTC.Kind);
            Assert.Equal("TAC-Test-Array.pgf", config.Versions[0].ProbesetSummarize.GetPGFFileName());
            ProbesetSummarizeMethod method = config.Versions[0].ProbesetSummarize.Methods.Single();
            Assert.Contains("gene", method.ChpFileSuffix);

            // An unknown type yields null by default; with the second argument true it throws,
            // naming both the type and the library folder.
            Assert.Null(ConfigService.Instance.GetArrayConfig("No-Such-Array"));
            var ex = Assert.Throws<FileNotFoundException>(() => ConfigService.Instance.GetArrayConfig("No-Such-Array", true));
            Assert.Contains("No-Such-Array", ex.Message);
            Assert.Contains(ConfigService.Instance.LibraryPath, ex.Message);
        }

        [Fact]
        public void Settings_KeyAndSectionKeptApart_AndFileReReadOnEveryGet()
        {
            ConfigService service = ConfigService.Instance;
            // Arguments are key, value, section: key Array-LAV is stored under section
            // LastAnalysisVersion and, with no section given, as a separate value.
            service.SetConfigValue("Array-LAV", "r1", "LastAnalysisVersion");
            service.SetConfigValue("Array-LAV", "other");
            Assert.Equal("r1", service.GetConfigValue("Array-LAV", "LastAnalysisVersion", null));
            Assert.Equal("other", service.GetConfigValue("Array-LAV"));

            service.SetConfigValue("Array-LAV", "r2", "LastAnalysisVersion");
            Assert.Equal("r2", service.GetConfigValue("Array-LAV", "LastAnalysisVersion", null));
            // Setting null clears the value, so the read falls back to the default passed as the
            // last argument.
            service.SetConfigValue("Array-LAV", null, "LastAnalysisVersion");
            Assert.Equal("none", service.GetConfigValue("Array-LAV", "LastAnalysisVersion", "none"));

            // another process (the TAC viewer) writes a value into the settings file
            string file = Path.Combine(ConfigService.SettingsFolder, "TAC.settings.xml");
            // The file is edited outside the service; the reads below see Flag only if the service
            // reloads the file on each get.
            XDocument doc = XDocument.Load(file);
            doc.Root.Add(new XElement("Setting", new XAttribute("Section", "Test"), new XAttribute("Key", "Flag"), "True"));
            doc.Save(file);
            Assert.True(service.GetConfigValueBool("Flag", "Test", false));
            Assert.False(service.GetConfigValueBool("Missing", "Test", false));
        }

        [Fact]
        public void AlgorithmSetting_IsDefault_FollowsCurrentValues_AndCloneIsDeep()
        {
            TACAlgorithmSetting setting = CopyExample(ExampleType).AlgorithmSetting;
            // Freshly loaded, every parameter still holds its default.
            Assert.True(setting.IsDefault());

            setting.Parameters["QuantileNormalization"].CurrentValue = "True"; // the default "true" in another case
            setting.Parameters["PValueCutoff"].CurrentValue = "5E-02"; // the default 0.05 written otherwise
            Assert.True(setting.IsDefault());

            // Nested parameters of a category count too: changing BackgroundFloor makes the whole
            // setting non-default.
            var floor = ((CategoryParameter)setting.Parameters["Background"]).Parameters.Single(p => p.Key == "BackgroundFloor");
            floor.CurrentValue = "1.5";
            Assert.False(setting.IsDefault());

            // The clone carries the changed floor; clearing it in the clone restores the default
            // there only, and the original keeps 1.5.
            TACAlgorithmSetting clone = setting.Clone();
            Assert.False(clone.IsDefault());
            ((CategoryParameter)clone.Parameters["Background"]).Parameters.Single(p => p.Key == "BackgroundFloor").CurrentValue = null;
            Assert.True(clone.IsDefault());
            Assert.False(setting.IsDefault());
            Assert.Equal("1.5", floor.CurrentValue);
        }

        [Fact]
        public void ArrayConfig_SavedAndReadBack()
        {
            TACArrayConfig config = CopyExample("TAC-Save-Array");
            // Changing values before Save lets the reload show that current values, not only
            // defaults, are written.
            config.AlgorithmSetting.Parameters["Summarization"].CurrentValue = "median";
            ((CategoryParameter)config.AlgorithmSetting.Parameters["Background"]).Parameters[0].CurrentValue = "20";
            config.Save();

            TACArrayConfig read = ConfigService.Instance.GetArrayConfig("TAC-Save-Array");
            // Timestamps are compared in round-trip ("o") format, so a change in precision or kind
            // would fail the test.
            Assert.Equal(config.Versions.Select(v => v.Version + v.TimestampUTC.ToString("o")),
                read.Versions.Select(v => v.Version + v.TimestampUTC.ToString("o")));
            Assert.Equal("TAC-Test-Array.pgf", read.Versions[1].ProbesetSummarize.GetPGFFileName());
            Assert.Equal(config.AlgorithmSetting.Parameters.Keys, read.AlgorithmSetting.Parameters.Keys);

            var list = (ListParameter)read.AlgorithmSetting.Parameters["Summarization"];
            Assert.Equal("median", list.CurrentValue);
            // The default and the option list survive the round trip alongside the changed current
            // value.
            Assert.Equal("median-polish", list.Default);
            Assert.Equal(new[] { "median-polish", "median" }, list.Options.Select(o => o.Value));
            var category = (CategoryParameter)read.AlgorithmSetting.Parameters["Background"];
            Assert.Equal(",", category.Separator);
            Assert.Equal("20", category.Parameters[0].CurrentValue);
            Assert.Equal("real", category.Parameters[1].Type);
            Assert.False(read.AlgorithmSetting.IsDefault());
        }

        [Fact]
        public void CheckForMissingFiles_ListsOnlyAbsentFiles()
        {
            // A fresh folder stands in for the library and holds only present.pgf.
            string lib = TestSetup.NewFolder();
            File.WriteAllText(Path.Combine(lib, "present.pgf"), "#");
            var version = new TACArrayConfigVersion();
            version.ProbesetSummarize.LibraryFiles.AddRange(new[] { "present.pgf", "absent.clf" });

            // Only absent.clf is reported, because present.pgf exists in lib.
            Assert.Equal(new[] { "absent.clf" }, LibraryDownloader.CheckForMissingFiles(version, null, lib));
        }

        [Fact]
        public void Download_FromHttpServer_ReportsProgress_AndCancelLeavesNoFile()
        {
            // 5000 copies of an 8-byte line give a 40,000-byte body, which Serve sends in one
            // write.
            byte[] small = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("probe\t1\n", 5000)));
            // A GUID-based name keeps downloaded files from clashing with earlier runs in the
            // shared library folder.
            string name = "dl-" + Guid.NewGuid().ToString("N");
            string lib = ConfigService.Instance.LibraryPath;

            // With no NetAffx URL configured, Download is expected to throw
            // InvalidOperationException.
            ConfigService.Instance.SetConfigValue("NetAffxUrl", null, "NetAffx");
            Assert.Throws<InvalidOperationException>(() => new LibraryDownloader(CancellationToken.None).Download(ExampleType, new[] { name + ".pgf" }));

            var listener = new HttpListener();
            // The port comes from a socket bound to port 0 and then released, so HttpListener can
            // claim it.
            int port = FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // As a background thread, a stuck Serve cannot keep the test process alive.
            var server = new Thread(() => Serve(listener, small)) { IsBackground = true };
            server.Start();
            try
            {
                ConfigService.Instance.SetConfigValue("NetAffxUrl", "http://127.0.0.1:" + port + "/", "NetAffx");

                var statuses = new List<LibraryDownloadStatus>();
                var downloader = new LibraryDownloader(CancellationToken.None);
                downloader.StatusChanged += (s, e) => statuses.Add(e);
                downloader.Download(ExampleType, new[] { name + ".pgf" });
                Assert.Equal(small, File.ReadAllBytes(Path.Combine(lib, name + ".pgf")));
                Assert.NotEmpty(statuses);
                // The last status reports full progress (1.0) and the body's full size.
                Assert.Equal(1.0, statuses.Last().OverallProgress);
                Assert.Equal(small.Length, statuses.Last().TotalBytes);

                var cts = new CancellationTokenSource();
                var cancelled = new LibraryDownloader(cts.Token);
                // The first status event cancels the token; the .slow name makes Serve stream 200
                // chunks with 20 ms pauses, so the cancellation arrives mid-transfer.
                cancelled.StatusChanged += (s, e) => cts.Cancel();
                Assert.ThrowsAny<OperationCanceledException>(() => cancelled.Download(ExampleType, new[] { name + ".slow" }));
                // The wildcard also matches any partial or temporary file under a longer name, so
                // none may remain.
                Assert.Empty(Directory.GetFiles(lib, name + ".slow*"));

                // the automatic download replaces the array config but keeps the user's saved algorithm settings
                TACArrayConfig local = CopyExample("TAC-Download-Array");
                // Dropping a version lets the test see that the downloaded config, with two
                // versions, replaced the local one.
                local.Versions.RemoveAt(1);
                local.AlgorithmSetting.Parameters["Summarization"].CurrentValue = "median";
                ((CategoryParameter)local.AlgorithmSetting.Parameters["Background"]).Parameters[1].CurrentValue = "1.5";
                local.Save();
                // The update requests a .config, which Serve answers with the example file.
                LibraryDownloader.DownloadOrUpdateConfigurationFile("TAC-Download-Array");
                TACArrayConfig updated = ConfigService.Instance.GetArrayConfig("TAC-Download-Array");
                Assert.Equal(2, updated.Versions.Count);
                Assert.Equal("median", updated.AlgorithmSetting.Parameters["Summarization"].CurrentValue);
                Assert.Equal("1.5", ((CategoryParameter)updated.AlgorithmSetting.Parameters["Background"]).Parameters[1].CurrentValue);
                Assert.False(updated.AlgorithmSetting.IsDefault());
            }
            finally
            {
                listener.Stop();
                // Stop makes GetContext throw so Serve returns; Join waits at most 5 seconds.
                server.Join(5000);
            }
        }

        /// <summary>Serves the small body for *.pgf, the example array config for *.config, and a slow large body otherwise.</summary>
        private static void Serve(HttpListener listener, byte[] small)
        {
            // Requests are handled one at a time until the listener stops.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is stopped, which ends the thread.
                try { context = listener.GetContext(); }
                catch { return; }
                try
                {
                    string path = context.Request.Url.AbsolutePath;
                    // The path suffix picks the body: .pgf gets small, .config gets the example
                    // config, and anything else gets the slow stream below.
                    byte[] body = path.EndsWith(".pgf") ? small
                        : path.EndsWith(".config") ? File.ReadAllBytes(Path.Combine(NetAffxFolder(), ExampleType + ".config")) : null;
                    if (body != null)
                    {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        byte[] chunk = new byte[65536];
                        // The length is declared up front as 200 × 65,536 = 13,107,200 bytes.
                        context.Response.ContentLength64 = chunk.Length * 200L;
                        for (int i = 0; i < 200; i++)
                        {
                            context.Response.OutputStream.Write(chunk, 0, chunk.Length);
                            // Flushing and sleeping after each chunk delivers the data gradually,
                            // giving the client time to cancel.
                            context.Response.OutputStream.Flush();
                            Thread.Sleep(20);
                        }
                    }
                    context.Response.Close();
                }
                catch
                {
                    // A write fails when the client disconnects, as after a cancel; Abort drops
                    // the connection instead of closing the response normally.
                    context.Response.Abort();
                }
            }
        }

        private static int FreePort()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        /// <summary>Copies the stubs/netaffx example config into the library folder as &lt;arrayType&gt;.config and loads it.</summary>
        private static TACArrayConfig CopyExample(string arrayType)
        {
            // Overwrite is allowed, so a test may copy the example over an earlier copy.
            File.Copy(Path.Combine(NetAffxFolder(), ExampleType + ".config"),
                Path.Combine(ConfigService.Instance.LibraryPath, arrayType + ".config"), true);
            // Passing true makes a missing file throw instead of returning null.
            return ConfigService.Instance.GetArrayConfig(arrayType, true);
        }

        /// <summary>stubs/netaffx, found above the test binaries (or, with another artifacts folder, above this source file).</summary>
        private static string NetAffxFolder([CallerFilePath] string source = null)
        {
            // Searches upward first from the test binaries, then from this source file's folder,
            // which CallerFilePath fills in at the call site.
            foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string path = Path.Combine(dir.FullName, "stubs", "netaffx");
                    if (Directory.Exists(path)) { return path; }
                }
            }
            // Thrown when neither starting folder has a stubs/netaffx folder above it.
            throw new DirectoryNotFoundException("stubs/netaffx");
        }
    }
}
