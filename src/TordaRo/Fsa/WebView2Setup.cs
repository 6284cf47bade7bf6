using System.Threading.Tasks;
using TordaRo.Core;

namespace TordaRo.Fsa
{
    /// <summary>Έκδοση του Runtime και φάκελος του WebView2Loader.dll.</summary>
    internal static class WebView2Setup
    {
        private static bool loaderSet;

        /// <summary>Σελίδα κατεβάσματος του Runtime, όταν λείπει.</summary>
        public const string DownloadPage = "https://developer.microsoft.com/microsoft-edge/webview2/";

        public static string RuntimeVersion()
        {
            EnsureLoader();
            // Null means no WebView2 Runtime is installed.
            try { return Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) { return null; }
        }

        /// <summary>
        /// Must run before any CoreWebView2Environment call, because the loader folder has to be
        /// set before the loader is first loaded.
        /// </summary>
        public static void EnsureLoader()
        {
            if (loaderSet)
            {
                return;
            }
            string folder = EmbeddedRuntime.LoaderFolder();
            if (folder != null)
            {
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(folder);
            }
            // Set even when no folder was found, so the lookup happens once.
            loaderSet = true;
        }

        public static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> CreateEnvironmentAsync()
        {
            EnsureLoader();
            var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(null, null, null, false)
            {
                // Ελληνικό περιβάλλον του browser.
                Language = "el-GR"
            };
            // A null browser folder selects the installed Runtime. Profile data lives in
            // WebViewDataDir.
            return Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, AppPaths.WebViewDataDir, options);
        }
    }
}
