/*
 * Checks a JSON manifest for a newer version, downloads the update zip and installs it over the
 * application folder. CheckAsync compares the manifest version with the running one and resolves
 * the zip address. DownloadAsync takes that result and streams the zip into a freshly emptied
 * temporary folder. InstallAndRestart is given the zip path: it renames the files it would
 * overwrite, extracts the archive, puts the renamed files back if anything throws, and can start
 * the new executable. CanReplaceExe probes whether files can be created in the application folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TordaRo.Core;

namespace TordaRo.Update
{
    /// <summary>Το αρχείο ενημερώσεων: {"version": "1.0.1", "url": "TordaRo-1.0.1.zip", "notes": "…", "mandatory": false}.</summary>
    [DataContract]
    internal sealed class UpdateManifest
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        /// <summary>Η διεύθυνση του zip, απόλυτη ή σχετική με το αρχείο ενημερώσεων.</summary>
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "notes")] public string Notes { get; set; }
        [DataMember(Name = "mandatory")] public bool Mandatory { get; set; }
    }

    internal sealed class UpdateCheckResult
    {
        public UpdateManifest Manifest { get; set; }
        public bool IsNewer { get; set; }
        /// <summary>
        /// Set only when the manifest is also newer, so a mandatory flag on an older or equal
        /// version forces nothing.
        /// </summary>
        public bool IsMandatory { get; set; }
        public Uri DownloadUri { get; set; }
    }

    /// <summary>Έλεγχος, λήψη και εγκατάσταση νέας έκδοσης.</summary>
    internal static class Updater
    {
        private static HttpClient NewClient()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TordaRo/" + AppInfo.VersionText);
            return client;
        }

        /// <summary>Διαβάζει το αρχείο ενημερώσεων και το συγκρίνει με την έκδοση που τρέχει.</summary>
        public static async Task<UpdateCheckResult> CheckAsync(string manifestUrl, CancellationToken token)
        {
            using (HttpClient client = NewClient())
            using (HttpResponseMessage response = await client.GetAsync(new Uri(manifestUrl, UriKind.Absolute), token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                UpdateManifest manifest = Json.Parse<UpdateManifest>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // System.Version compares each part as a number: 1.0.10 is newer than 1.0.9, and
                // 1.0.0 is newer than 1.0 because a missing part counts as lower. A version string
                // that does not parse throws here.
                bool newer = new Version(manifest.Version) > new Version(AppInfo.VersionText);
                return new UpdateCheckResult
                {
                    Manifest = manifest,
                    IsNewer = newer,
                    IsMandatory = newer && manifest.Mandatory,
                    DownloadUri = new Uri(response.RequestMessage.RequestUri, manifest.Url)
                };
            }
        }

        /// <summary>Κατεβάζει το zip της ενημέρωσης σε προσωρινό φάκελο· επιστρέφει τη διαδρομή του.</summary>
        public static async Task<string> DownloadAsync(UpdateCheckResult result, IProgress<int> progress, CancellationToken token)
        {
            string folder = Path.Combine(Path.GetTempPath(), "TordaRo-update");
            try
            {
                // Clears any earlier download. A missing folder raises DirectoryNotFoundException,
                // an IOException, and is ignored; an access error is not caught.
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
            Directory.CreateDirectory(folder);
            string zip = Path.Combine(folder, "TordaRo-" + result.Manifest.Version.Trim() + ".zip");
            using (HttpClient client = NewClient())
            using (HttpResponseMessage response = await client.GetAsync(result.DownloadUri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream output = File.Create(zip))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read, reported = -1;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        done += read;
                        // A percentage is computed only when the server sent a positive length;
                        // otherwise it stays 0. For example, 3 MB done of 12 MB gives 25. Each
                        // value is reported once, when it changes.
                        int percent = length > 0 ? (int)(done * 100 / length.Value) : 0;
                        if (percent != reported && progress != null)
                        {
                            progress.Report(reported = percent);
                        }
                    }
                }
            }
            Log.Info("Update " + result.Manifest.Version + " downloaded from " + result.DownloadUri + ".");
            return zip;
        }

        /// <summary>Αν ο φάκελος της εφαρμογής δέχεται αλλαγές χωρίς δικαιώματα Διαχειριστή.</summary>
        public static bool CanReplaceExe
        {
            get
            {
                try
                {
                    // A randomly named file is created and deleted on close. Success means new
                    // files can be created in the folder; I/O and access errors mean false, and
                    // other exceptions propagate.
                    string probe = Path.Combine(Path.GetDirectoryName(AppPaths.ExePath), ".write-test-" + Guid.NewGuid().ToString("N"));
                    using (File.Create(probe, 1, FileOptions.DeleteOnClose))
                    {
                    }
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Αποσυμπιέζει το zip πάνω στον φάκελο της εφαρμογής (ή στον <paramref name="folder"/>) και, όταν ζητηθεί,
        /// ξεκινά ξανά την εφαρμογή. Τα παλιά αρχεία μετονομάζονται πρώτα: ένα exe σε χρήση δεν αντικαθίσταται στα Windows.
        /// </summary>
        public static void InstallAndRestart(string zip, bool restart, string folder = null)
        {
            folder = folder ?? Path.GetDirectoryName(AppPaths.ExePath);
            // Files set aside by an earlier install, some possibly in use at that time, are
            // removed now. Deletions that fail are ignored.
            foreach (string leftover in Directory.GetFiles(folder, "*.update-old", SearchOption.AllDirectories))
            {
                TryDelete(leftover);
            }

            var aside = new List<string>();
            // The tick count keeps this install's suffix apart from earlier ones. The rollback
            // strips exactly this many characters to get back the original name.
            string stamp = "." + DateTime.Now.Ticks + ".update-old";
            // The trailing separator stops a sibling folder such as App2 from passing the prefix
            // check for App.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string path = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                        // An entry whose full path leaves the folder, such as one beginning with
                        // ../, throws before anything is written for it, and the catch below
                        // restores the files renamed so far.
                        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Το αρχείο «" + entry.FullName + "» της ενημέρωσης βγαίνει έξω από τον φάκελο της εφαρμογής.");
                        }
                        // An empty Name marks a directory entry, so only the directory is created.
                        if (entry.Name.Length == 0)
                        {
                            Directory.CreateDirectory(path);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (File.Exists(path))
                        {
                            // Windows lets a running exe be renamed but not overwritten. Renaming
                            // also frees the path, so extracting without overwrite succeeds.
                            File.Move(path, path + stamp);
                            aside.Add(path + stamp);
                        }
                        entry.ExtractToFile(path, false);
                    }
                }
            }
            catch
            {
                // Τα παλιά αρχεία επιστρέφουν στη θέση τους.
                foreach (string old in aside)
                {
                    // Each renamed file is moved back over whatever was extracted in its place.
                    // Files that had no older copy stay as extracted.
                    string path = old.Substring(0, old.Length - stamp.Length);
                    TryDelete(path);
                    File.Move(old, path);
                }
                throw;
            }
            // Ό,τι είναι σε χρήση μένει ως την επόμενη ενημέρωση.
            aside.ForEach(TryDelete);
            Log.Info("Update installed from " + zip + " into " + folder + ".");

            if (restart)
            {
                // Με τον ίδιο τρόπο που τρέχει τώρα: απευθείας το exe, ή μέσω του mono.
                string exe = Path.Combine(folder, Path.GetFileName(AppPaths.ExePath));
                string host = Process.GetCurrentProcess().MainModule.FileName;
                // If the current process is the exe itself, the new exe is started directly.
                // Otherwise the current process is a host, which is started again with the quoted
                // exe path as its argument.
                bool direct = string.Equals(Path.GetFileName(host), Path.GetFileName(exe), StringComparison.OrdinalIgnoreCase);
                // Only a new process is started; the current one is not ended here.
                Process.Start(new ProcessStartInfo(direct ? exe : host, direct ? "" : "\"" + exe + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = folder
                });
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // File.Delete does not throw for a missing file, so only locked or protected files
                // reach the catch.
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
    }
}
