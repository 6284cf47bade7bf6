/*
 * Small process-wide helpers: the per-user data folder and paths built on it, an append-only log
 * file, minimal JSON parsing and string quoting, embedded resource reading, the bundled WebView2
 * loader folder, the version text, and checks for and requests of administrator rights. Most file
 * locations hang off AppPaths.DataDir. Log creates that folder itself before each write and keeps
 * IO and access errors from reaching its callers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;

namespace TordaRo.Core
{
    /// <summary>Οι φάκελοι της εφαρμογής.</summary>
    internal static class AppPaths
    {
        public static string DataDir
        {
            // Recomputed on every access. It points to the current user's local (non-roaming)
            // application data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaRo"); }
        }

        /// <summary>
        /// GetEntryAssembly can be null when managed code is hosted from unmanaged code. In that
        /// case the path of this assembly is used instead.
        /// </summary>
        public static string ExePath { get { return Assembly.GetEntryAssembly()?.Location ?? typeof(AppPaths).Assembly.Location; } }

        public static string ProfileOverrideFile { get { return Path.Combine(DataDir, "fsa-profile.json"); } }

        public static string WebViewDataDir { get { return Path.Combine(DataDir, "WebView2"); } }
    }

    /// <summary>Αρχείο καταγραφής στον φάκελο δεδομένων.</summary>
    internal static class Log
    {
        /// <summary>
        /// Serialises writes within this process so that lines from concurrent threads do not
        /// collide on the file.
        /// </summary>
        private static readonly object Gate = new object();

        public static void Info(string text) { Write("INFO", text, null); }

        public static void Warn(string text, Exception exception = null) { Write("WARN", text, exception); }

        public static void Error(string text, Exception exception) { Write("ERROR", text, exception); }

        private static void Write(string level, string text, Exception exception)
        {
            try
            {
                lock (Gate)
                {
                    // The folder is created on each write so logging works before any settings
                    // have been saved.
                    Directory.CreateDirectory(AppPaths.DataDir);
                    // The timestamp uses local time. A given exception follows on its own lines
                    // through its ToString, which includes the stack trace.
                    File.AppendAllText(Path.Combine(AppPaths.DataDir, "TordaRo.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + text + (exception == null ? "" : Environment.NewLine + exception) + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    internal static class Json
    {
        public static T Parse<T>(string text)
        {
            // Uses the same dictionary format as AppSettings. Malformed text makes ReadObject
            // throw to the caller.
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>Συμβολοσειρά JSON, με τα εισαγωγικά της.</summary>
        public static string Quote(string text)
        {
            if (text == null)
            {
                // Null becomes the bare JSON literal null, not an empty quoted string.
                return "null";
            }
            var sb = new StringBuilder("\"");
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }

    /// <summary>Ενσωματωμένα αρχεία της εφαρμογής.</summary>
    internal static class EmbeddedRuntime
    {
        public static string ReadText(string name)
        {
            // GetManifestResourceStream returns null for an unknown name, which is turned into a
            // FileNotFoundException that names the resource.
            using (Stream stream = typeof(EmbeddedRuntime).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Embedded resource not found: " + name);
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>Ο φάκελος του WebView2Loader.dll που συνοδεύει την εφαρμογή· null όταν δεν υπάρχει.</summary>
        public static string LoaderFolder()
        {
            // Looks in runtimes\win-x64\native or runtimes\win-x86\native next to the executable.
            // The choice follows the bitness of the running process, not of Windows.
            string folder = Path.Combine(Path.GetDirectoryName(AppPaths.ExePath), "runtimes",
                Environment.Is64BitProcess ? "win-x64" : "win-x86", "native");
            return File.Exists(Path.Combine(folder, "WebView2Loader.dll")) ? folder : null;
        }
    }

    internal static class AppInfo
    {
        public static string VersionText
        {
            get { return typeof(AppInfo).Assembly.GetName().Version.ToString(3); }
        }

        /// <summary>Καμία προεπιλεγμένη διεύθυνση: ορίζεται στις Ρυθμίσεις → Ενημερώσεις.</summary>
        public const string DefaultUpdateManifestUrl = "";
    }

    internal static class Elevation
    {
        public static bool IsElevated
        {
            get
            {
                try
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                    {
                        // Under UAC, an administrator's unelevated token is not in the
                        // Administrator role, so this is false until the process runs elevated.
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                catch (Exception)
                {
                    // Any failure while querying the token counts as not elevated.
                    return false;
                }
            }
        }

        /// <summary>Νέα εκκίνηση της εφαρμογής ως Διαχειριστής· false αν δεν έγινε.</summary>
        public static bool RestartElevated(params string[] args)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Log.Warn("Elevation is not available on this system.");
                return false;
            }
            try
            {
                // UseShellExecute with the runas verb brings up the UAC prompt. The new process
                // starts on its own, and true only means it was launched; this method does not
                // wait for it.
                Process.Start(new ProcessStartInfo(AppPaths.ExePath, string.Join(" ", args.Select(Quote)))
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
                return true;
            }
            catch (Win32Exception ex)
            {
                // Declining the UAC prompt arrives as a Win32Exception, which is logged and
                // reported as false.
                Log.Warn("The elevated restart was cancelled or failed.", ex);
                return false;
            }
        }

        private static string Quote(string arg)
        {
            // An argument with no space, tab or quote passes through unchanged. Any other argument
            // is wrapped in quotes with inner quotes escaped, so C:\My Files becomes "C:\My Files"
            // and an empty argument becomes "" instead of vanishing.
            return arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
        }
    }
}
