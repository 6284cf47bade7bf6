/*
 * Checks Updater against a small HTTP server on loopback: reading manifests, comparing their
 * version with AppInfo.VersionText, resolving the download URL against the manifest's address,
 * downloading the zip with progress, and unpacking a zip over a program folder. The install test
 * also corrupts the second entry of a zip, to check that a failed unpack leaves the folder's files
 * as they were. Tests that hold the data folder wait on tasks synchronously, so the TestData
 * monitor is released on the thread that took it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TordaRo.Core;
using TordaRo.Update;
using Xunit;

namespace TordaRo.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void CheckTellsNewerSameAndMandatoryAndDownloadsTheZipBesideTheManifest()
        {
            byte[] zip = Zip(new Dictionary<string, string> { ["TordaRo.exe"] = "new exe" });
            // A manifest with the running version must count as not newer.
            string same = AppInfo.VersionText;
            using (TestData.UseDataFolder())
            using (var server = new Server(new Dictionary<string, byte[]>
            {
                ["/u/newer.json"] = Encoding.UTF8.GetBytes("{\"version\":\"9.0.1\",\"url\":\"files/app.zip\",\"notes\":\"Διορθώσεις\",\"mandatory\":false}"),
                ["/u/same.json"] = Encoding.UTF8.GetBytes("{\"version\":\"" + same + "\",\"url\":\"app.zip\",\"mandatory\":true}"),
                ["/u/must.json"] = Encoding.UTF8.GetBytes("{\"version\":\"9.1\",\"url\":\"/u/files/app.zip\",\"mandatory\":true}"),
                ["/u/files/app.zip"] = zip
            }))
            {
                UpdateCheckResult newer = Check(server.Url + "u/newer.json");
                Assert.True(newer.IsNewer);
                Assert.False(newer.IsMandatory);
                Assert.Equal("9.0.1", newer.Manifest.Version);
                Assert.Equal("Διορθώσεις", newer.Manifest.Notes);
                // The relative url files/app.zip resolves against the manifest's folder /u/,
                // giving u/files/app.zip.
                Assert.Equal(server.Url + "u/files/app.zip", newer.DownloadUri.ToString());

                UpdateCheckResult current = Check(server.Url + "u/same.json");
                Assert.False(current.IsNewer);
                // The manifest says mandatory, yet a version that is not newer is reported as not
                // mandatory.
                Assert.False(current.IsMandatory);

                UpdateCheckResult must = Check(server.Url + "u/must.json");
                // The url here is an absolute path on the same host.
                Assert.True(must.IsNewer && must.IsMandatory);

                var percents = new List<int>();
                // Synchronous: the data folder (for the log) is held by a lock that an await would leave on another thread.
                string file = Wait(Updater.DownloadAsync(newer, new SyncProgress(percents.Add), CancellationToken.None));
                Assert.Equal(zip, File.ReadAllBytes(file));
                // The final progress report is 100.
                Assert.Equal(100, percents[percents.Count - 1]);
            }
        }

        private static UpdateCheckResult Check(string url) { return Wait(Updater.CheckAsync(url, CancellationToken.None)); }

        /// <summary>
        /// GetResult blocks the calling thread and rethrows the task's own exception rather than an
        /// AggregateException.
        /// </summary>
        private static T Wait<T>(Task<T> task) { return task.GetAwaiter().GetResult(); }

        [Fact]
        public async Task CheckFailsWithTheStatusForAMissingManifest()
        {
            // No data folder is held here, so awaiting is harmless.
            using (var server = new Server(new Dictionary<string, byte[]>()))
            {
                // A 404 from the server surfaces as an HttpRequestException whose message contains
                // the status code.
                var missing = await Assert.ThrowsAsync<HttpRequestException>(() => Updater.CheckAsync(server.Url + "missing.json", CancellationToken.None));
                Assert.Contains("404", missing.Message);
            }
        }

        [Fact]
        public void InstallUnpacksOverTheProgramFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tordaro-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (TestData.UseDataFolder())
            try
            {
                File.WriteAllText(Path.Combine(folder, "TordaRo.exe"), "old exe");
                File.WriteAllText(Path.Combine(folder, "keep.txt"), "mine");
                // The zip sits beside the folder rather than inside it, so it is not among the
                // folder's entries.
                string zip = Path.Combine(folder, "..", Path.GetFileName(folder) + ".zip");

                File.WriteAllBytes(zip, Zip(new Dictionary<string, string> { ["TordaRo.exe"] = "new exe", ["fsa/profile.json"] = "{}" }));
                Updater.InstallAndRestart(zip, false, folder);
                File.Delete(zip);
                Assert.Equal("new exe", File.ReadAllText(Path.Combine(folder, "TordaRo.exe")));
                Assert.Equal("{}", File.ReadAllText(Path.Combine(folder, "fsa", "profile.json")));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "keep.txt")));
                // Four entries: TordaRo.exe, keep.txt, the fsa folder and its profile.json.
                Assert.Equal(4, Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories).Length);

                // A later entry that cannot be unpacked (its data starts with an invalid deflate block): the old files stay.
                byte[] broken = Zip(new Dictionary<string, string> { ["TordaRo.exe"] = "newer exe", ["keep.txt"] = "theirs" });
                // Finds the second local file header signature, starting at offset 4 so that the
                // first header is skipped.
                int second = Enumerable.Range(4, broken.Length - 8).First(i => BitConverter.ToInt32(broken, i) == 0x04034b50);
                // A local header is 30 bytes, followed by the name and extra field whose lengths
                // sit at offsets 26 and 28. The first data byte after it becomes 0x07, which in
                // deflate marks a final block with the reserved type 3, so inflating that entry
                // fails.
                broken[second + 30 + BitConverter.ToInt16(broken, second + 26) + BitConverter.ToInt16(broken, second + 28)] = 0x07;
                File.WriteAllBytes(zip, broken);
                Assert.ThrowsAny<Exception>(() => Updater.InstallAndRestart(zip, false, folder));
                File.Delete(zip);
                // TordaRo.exe keeps its earlier content although its own entry was valid. In this
                // case the failed install changed no file.
                Assert.Equal("new exe", File.ReadAllText(Path.Combine(folder, "TordaRo.exe")));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "keep.txt")));
                Assert.Equal(4, Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories).Length);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static byte[] Zip(Dictionary<string, string> files)
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed.
                // Disposing the archive writes the central directory, so ToArray must come after
                // it.
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var file in files)
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry(file.Key).Open()))
                        {
                            writer.Write(file.Value);
                        }
                    }
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Reports on the calling thread at once, unlike Progress&lt;T&gt;, which posts each report
        /// to the context captured when it was created.
        /// </summary>
        private sealed class SyncProgress : IProgress<int>
        {
            private readonly Action<int> report;
            public SyncProgress(Action<int> report) { this.report = report; }
            public void Report(int value) { report(value); }
        }

        /// <summary>Serves fixed files on a free port of 127.0.0.1; anything else is a 404.</summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly int Port;
            public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

            public Server(Dictionary<string, byte[]> files)
            {
                // Binding port 0 briefly yields a free port for the listener's prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                // Serves one request at a time until the listener is closed. GetContextAsync then
                // throws, and the loop ends.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await listener.GetContextAsync(); }
                        catch (Exception) { return; }
                        byte[] body;
                        // Paths are matched exactly with the query left out. Any other path gets a
                        // 404 with no body.
                        if (!files.TryGetValue(context.Request.Url.AbsolutePath, out body)) context.Response.StatusCode = 404;
                        else { context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
                        context.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Closing the listener also ends the serving loop.
            /// </summary>
            public void Dispose() { listener.Close(); }
        }
    }
}
