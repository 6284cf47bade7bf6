// Stand-in for Microsoft.Web.WebView2.Core (the WebView2 runtime is Windows-only): the names and
// signatures that the program calls, handing on to Debian's Chromium.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
        }
        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { throw new NotImplementedException(); }
        public static void SetLoaderDllFolderPath(string folderPath) { }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) { throw new NotImplementedException(); }
    }
}
