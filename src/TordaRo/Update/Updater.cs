using System;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRo.Update
{
    internal sealed class UpdateManifest
    {
        public string Version { get; set; }
        public string Notes { get; set; }
    }

    internal sealed class UpdateCheckResult
    {
        public UpdateManifest Manifest { get; set; }
        public bool IsNewer { get; set; }
        public bool IsMandatory { get; set; }
    }

    internal static class Updater
    {
        public static Task<UpdateCheckResult> CheckAsync(string manifestUrl, CancellationToken token) { throw new NotImplementedException(); }
        public static Task<string> DownloadAsync(UpdateCheckResult result, IProgress<int> progress, CancellationToken token) { throw new NotImplementedException(); }
        public static bool CanReplaceExe { get { throw new NotImplementedException(); } }
        public static void InstallAndRestart(string zip, bool restart) { throw new NotImplementedException(); }
    }
}
