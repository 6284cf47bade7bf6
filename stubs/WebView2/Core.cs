// Stand-in for Microsoft.Web.WebView2.Core (the WebView2 runtime is Windows-only): the names and
// signatures that the program calls, handing on to Debian's Chromium (headless) through PuppeteerSharp.
// TORDARO_CHROMIUM (a path to the browser) replaces /usr/bin/chromium, e.g. to simulate a missing runtime.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() : base("Couldn't find a compatible WebView2 Runtime installation to host WebViews.") { }
        public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// This stub keeps only language and drops the other three arguments, whereas WebView2's
        /// options store AdditionalBrowserArguments, TargetCompatibleBrowserVersion and
        /// AllowSingleSignOnUsingOSPrimaryAccount as properties and hand the extra arguments to the
        /// browser process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            Language = language;
        }
        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        // One browser process per user data folder, shared by its WebViews and closed with the last one (as WebView2 does).
        private sealed class Host { public Task<IBrowser> Browser; public int Views; public Task Closed = Task.CompletedTask; }
        private static readonly Dictionary<string, Host> hosts = new Dictionary<string, Host>();
        private static readonly Dictionary<string, string> versions = new Dictionary<string, string>();
        private readonly string browserPath, userDataFolder;
        private readonly CoreWebView2EnvironmentOptions options;

        static CoreWebView2Environment()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                lock (hosts)
                {
                    foreach (Host h in hosts.Values)
                    {
                        try { if (h.Browser?.Status == TaskStatus.RanToCompletion) h.Browser.Result.Process?.Kill(); } catch { }
                    }
                }
            };
        }

        private CoreWebView2Environment(string browserPath, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            this.browserPath = browserPath;
            this.userDataFolder = userDataFolder;
            this.options = options ?? new CoreWebView2EnvironmentOptions();
        }

        private static string BrowserPath(string browserExecutableFolder)
        {
            if (!string.IsNullOrEmpty(browserExecutableFolder))
            {
                // A given folder is expected to hold a Chromium binary named chromium, where
                // WebView2 expects a fixed-version runtime folder containing msedgewebview2.exe.
                return Path.Combine(browserExecutableFolder, "chromium");
            }
            string env = Environment.GetEnvironmentVariable("TORDARO_CHROMIUM");
            return string.IsNullOrEmpty(env) ? "/usr/bin/chromium" : env;
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return VersionOf(BrowserPath(browserExecutableFolder));
        }

        private static string VersionOf(string path)
        {
            lock (versions)
            {
                if (versions.TryGetValue(path, out string known))
                {
                    return known;
                }
                if (!File.Exists(path))
                {
                    throw new WebView2RuntimeNotFoundException();
                }
                string text;
                try
                {
                    var psi = new ProcessStartInfo(path, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                    using (Process p = Process.Start(psi))
                    {
                        text = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(10000);
                    }
                }
                catch (Exception ex)
                {
                    throw new WebView2RuntimeNotFoundException(ex.Message, ex);
                }
                Match m = Regex.Match(text, @"\d+(\.\d+)+");
                if (!m.Success)
                {
                    throw new WebView2RuntimeNotFoundException();
                }
                return versions[path] = m.Value;
            }
        }

        public static void SetLoaderDllFolderPath(string folderPath)
        {
            // Nothing to load: the browser is driven over the DevTools protocol.
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            try
            {
                // The browser path is not checked here, so a missing browser shows up only when
                // the first page launches it, as an error from PuppeteerSharp's launch; WebView2's
                // CreateAsync instead fails with WebView2RuntimeNotFoundException.
                string path = BrowserPath(browserExecutableFolder);
                if (string.IsNullOrEmpty(userDataFolder))
                {
                    string exe = Assembly.GetEntryAssembly()?.GetName().Name ?? "app";
                    userDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe + ".WebView2");
                }
                return Task.FromResult(new CoreWebView2Environment(path, Path.GetFullPath(userDataFolder), options));
            }
            catch (Exception ex)
            {
                return Task.FromException<CoreWebView2Environment>(ex);
            }
        }

        private async Task<IBrowser> LaunchAsync(Task previousClosed)
        {
            // The folder's previous browser must be gone first, or the new one would hand over to it and quit.
            await previousClosed.ConfigureAwait(false);
            string dir = Path.Combine(userDataFolder, "EBWebView");
            Directory.CreateDirectory(dir);
            var args = new List<string> { "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run" };
            if (!string.IsNullOrEmpty(options.Language))
            {
                args.Add("--lang=" + options.Language);
                args.Add("--accept-lang=" + options.Language);
            }
            return await Puppeteer.LaunchAsync(new LaunchOptions { ExecutablePath = browserPath, Headless = true, UserDataDir = dir, Args = args.ToArray() }).ConfigureAwait(false);
        }

        internal async Task<IPage> NewPageAsync()
        {
            Host host;
            lock (hosts)
            {
                if (!hosts.TryGetValue(userDataFolder, out host))
                {
                    hosts[userDataFolder] = host = new Host();
                }
                if (host.Browser == null)
                {
                    host.Browser = LaunchAsync(host.Closed);
                }
                host.Views++;
            }
            try
            {
                IBrowser browser = await host.Browser.ConfigureAwait(false);
                return await browser.NewPageAsync().ConfigureAwait(false);
            }
            catch
            {
                Release();
                throw;
            }
        }

        internal void Release()
        {
            lock (hosts)
            {
                if (!hosts.TryGetValue(userDataFolder, out Host host) || --host.Views > 0)
                {
                    return;
                }
                host.Closed = host.Browser.ContinueWith(t => t.Status == TaskStatus.RanToCompletion ? t.Result.CloseAsync() : Task.CompletedTask).Unwrap()
                    .ContinueWith(t => { var ignored = t.Exception; });
                host.Browser = null;
            }
        }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked,
        CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset,
        Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError,
        ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs() { }
        /// <summary>
        /// Only Cancel is offered here; WebView2's arguments also carry Uri, IsRedirected,
        /// IsUserInitiated, RequestHeaders and NavigationId.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike WebView2, these arguments carry no NavigationId, so a handler cannot tie a
        /// completion to its NavigationStarting.
        /// </summary>
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status, int http)
        {
            IsSuccess = ok; WebErrorStatus = status; HttpStatusCode = http;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
        public int HttpStatusCode { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Only the JSON form is offered here; WebView2's arguments also have Source and
        /// TryGetWebMessageAsString.
        /// </summary>
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        // window.chrome.webview in the top document: an EventTarget with postMessage (to the host, through the
        // exposed function) and the 'message' events that PostWebMessageAsJson dispatches.
        private const string Bridge = @"(() => {
  if (window !== window.top || (window.chrome && window.chrome.webview)) return;
  const wv = new EventTarget();
  wv.postMessage = m => { const j = JSON.stringify(m); if (j === undefined) throw new TypeError('The message cannot be serialized.'); window.__wv2post(j); };
  Object.defineProperty(wv, '__receive', { value: j => wv.dispatchEvent(new MessageEvent('message', { data: JSON.parse(j) })) });
  window.chrome = window.chrome || {};
  Object.defineProperty(window.chrome, 'webview', { value: wv, enumerable: true });
})();";
        private const string ToJson = "function (r) { try { const j = JSON.stringify(r); return j === undefined ? 'null' : j; } catch (e) { return 'null'; } }";

        private static readonly JsonSerializerOptions Relaxed = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private sealed class Nav { public bool Committed, Done; public int Status; }

        private readonly IPage page;
        private readonly CoreWebView2Environment environment;
        private readonly SynchronizationContext ui;
        private readonly object gate = new object();
        private Nav current;
        private bool closed;
        private Task posts = Task.CompletedTask;

        private CoreWebView2(IPage page, CoreWebView2Environment environment, SynchronizationContext ui)
        {
            this.page = page;
            this.environment = environment;
            this.ui = ui;
        }

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, SynchronizationContext ui)
        {
            IPage page = await environment.NewPageAsync().ConfigureAwait(false);
            var core = new CoreWebView2(page, environment, ui);
            try
            {
                await page.ExposeFunctionAsync<string, object>("__wv2post", core.OnPosted).ConfigureAwait(false);
                await page.EvaluateExpressionOnNewDocumentAsync(Bridge).ConfigureAwait(false);
                await page.EvaluateExpressionAsync(Bridge).ConfigureAwait(false);
                page.Request += core.OnRequest;
                page.Response += core.OnResponse;
                page.RequestFailed += core.OnRequestFailed;
                page.FrameNavigated += core.OnFrameNavigated;
                page.Load += core.OnLoad;
                await page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
            }
            catch
            {
                core.Close();
                throw;
            }
            return core;
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public string Source { get { return string.IsNullOrEmpty(page.Url) ? "about:blank" : page.Url; } }

        internal IPage Page { get { return page; } }

        internal bool Navigating { get { Nav nav = current; return nav != null && !nav.Done; } }

        public void Navigate(string uri)
        {
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed))
            {
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            }
            Forget(Cdp("Page.navigate", "url", parsed.AbsoluteUri));
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            // Runtime.evaluate in the top document, not waiting for a returned promise (as WebView2), then JSON.stringify.
            try
            {
                JsonElement r = await Cdp("Runtime.evaluate", "expression", javaScript).ConfigureAwait(false);
                JsonElement result = r.GetProperty("result");
                if (r.TryGetProperty("exceptionDetails", out _))
                {
                    return "null";
                }
                if (!result.TryGetProperty("objectId", out JsonElement id))
                {
                    if (!result.TryGetProperty("value", out JsonElement value))
                    {
                        return "null";
                    }
                    return value.ValueKind == JsonValueKind.String ? JsonSerializer.Serialize(value.GetString(), Relaxed) : value.GetRawText();
                }
                var target = new Dictionary<string, object> { ["objectId"] = id.GetString() };
                JsonElement json = await Cdp("Runtime.callFunctionOn", "functionDeclaration", ToJson, "objectId", id.GetString(), "arguments", new[] { target }, "returnByValue", true).ConfigureAwait(false);
                Forget(page.Client.SendAsync("Runtime.releaseObject", target));
                return json.GetProperty("result").GetProperty("value").GetString();
            }
            catch (Exception ex) when (ex is PuppeteerException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                // A script that throws (or a document that went away) gives "null", as in WebView2.
                return "null";
            }
        }

        private Task<JsonElement> Cdp(string method, params object[] pairs)
        {
            var args = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                args[(string)pairs[i]] = pairs[i + 1];
            }
            return page.Client.SendAsync<JsonElement>(method, args);
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            NewDocumentScriptEvaluation added = await page.EvaluateExpressionOnNewDocumentAsync(javaScript).ConfigureAwait(false);
            return added.Identifier;
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            Forget(page.RemoveScriptToEvaluateOnNewDocumentAsync(id));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            try
            {
                JsonDocument.Parse(webMessageAsJson).Dispose();
            }
            catch (Exception ex)
            {
                throw new ArgumentException("The parameter is incorrect.", nameof(webMessageAsJson), ex);
            }
            lock (gate)
            {
                posts = posts.ContinueWith(_ => page.EvaluateFunctionAsync("j => { const w = window.chrome && window.chrome.webview; if (w) w.__receive(j); }", webMessageAsJson)).Unwrap();
                Forget(posts);
            }
        }

        internal void Close()
        {
            lock (gate)
            {
                if (closed)
                {
                    return;
                }
                closed = true;
            }
            page.CloseAsync().ContinueWith(_ => environment.Release());
        }

        internal static void Forget(Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        // Events come on the UI thread (the SynchronizationContext that created the control), as WebView2's do.
        private Task Post(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            SendOrPostCallback call = _ =>
            {
                try { if (!closed) action(); }
                finally { done.TrySetResult(true); }
            };
            if (ui != null) ui.Post(call, null); else ThreadPool.QueueUserWorkItem(s => call(s));
            return done.Task;
        }

        private Task Raise<T>(EventHandler<T> handler, T args)
        {
            return Post(() => handler?.Invoke(this, args));
        }

        private object OnPosted(string json)
        {
            Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(json));
            return null;
        }

        private bool IsMainNavigation(IRequest request)
        {
            return request.IsNavigationRequest && request.Frame != null && request.Frame.Id == page.MainFrame.Id;
        }

        private Nav Begin(bool redirect)
        {
            Nav old, nav;
            lock (gate)
            {
                old = current;
                if (redirect && old != null && !old.Done)
                {
                    return old;
                }
                nav = current = new Nav();
            }
            if (old != null)
            {
                Complete(old, false, CoreWebView2WebErrorStatus.OperationCanceled);
            }
            return nav;
        }

        private void Complete(Nav nav, bool ok, CoreWebView2WebErrorStatus status)
        {
            lock (gate)
            {
                if (nav == null || nav.Done)
                {
                    return;
                }
                nav.Done = true;
            }
            if (ok && nav.Status >= 400)
            {
                ok = false;
            }
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(ok, status, nav.Status));
        }

        private async void OnRequest(object sender, RequestEventArgs e)
        {
            IRequest request = e.Request;
            try
            {
                if (!IsMainNavigation(request))
                {
                    await request.ContinueAsync().ConfigureAwait(false);
                    return;
                }
                bool redirect = request.RedirectChain.Length > 0;
                Nav nav = Begin(redirect);
                var args = new CoreWebView2NavigationStartingEventArgs();
                await Raise(NavigationStarting, args).ConfigureAwait(false);
                if (args.Cancel)
                {
                    await request.AbortAsync(RequestAbortErrorCode.Aborted).ConfigureAwait(false);
                    Complete(nav, false, CoreWebView2WebErrorStatus.OperationCanceled);
                }
                else
                {
                    await request.ContinueAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // The page went away meanwhile.
            }
        }

        private void OnResponse(object sender, ResponseCreatedEventArgs e)
        {
            if (IsMainNavigation(e.Response.Request))
            {
                lock (gate)
                {
                    if (current != null) current.Status = (int)e.Response.Status;
                }
            }
        }

        private void OnRequestFailed(object sender, RequestEventArgs e)
        {
            if (IsMainNavigation(e.Request))
            {
                Complete(current, false, ErrorStatus(e.Request.FailureText ?? ""));
            }
        }

        private void OnFrameNavigated(object sender, FrameNavigatedEventArgs e)
        {
            lock (gate)
            {
                if (e.Frame.Id == page.MainFrame.Id && current != null) current.Committed = true;
            }
        }

        private void OnLoad(object sender, EventArgs e)
        {
            Nav nav = current;
            if (nav != null && nav.Committed)
            {
                Complete(nav, true, CoreWebView2WebErrorStatus.Unknown);
            }
        }

        private static CoreWebView2WebErrorStatus ErrorStatus(string netError)
        {
            switch (netError.Replace("net::", ""))
            {
                case "ERR_ABORTED": case "ERR_BLOCKED_BY_CLIENT": return CoreWebView2WebErrorStatus.OperationCanceled;
                case "ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "ERR_CONNECTION_REFUSED": case "ERR_CONNECTION_FAILED": return CoreWebView2WebErrorStatus.CannotConnect;
                case "ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "ERR_CONNECTION_ABORTED": case "ERR_CONNECTION_CLOSED": return CoreWebView2WebErrorStatus.ConnectionAborted;
                case "ERR_TIMED_OUT": case "ERR_CONNECTION_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
                case "ERR_INTERNET_DISCONNECTED": return CoreWebView2WebErrorStatus.Disconnected;
                case "ERR_ADDRESS_UNREACHABLE": return CoreWebView2WebErrorStatus.ServerUnreachable;
                case "ERR_EMPTY_RESPONSE": case "ERR_INVALID_RESPONSE": case "ERR_INVALID_HTTP_RESPONSE": return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                case "ERR_TOO_MANY_REDIRECTS": case "ERR_UNSAFE_REDIRECT": return CoreWebView2WebErrorStatus.RedirectFailed;
                case "ERR_CERT_DATE_INVALID": return CoreWebView2WebErrorStatus.CertificateExpired;
                case "ERR_CERT_COMMON_NAME_INVALID": return CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect;
                case "ERR_CERT_REVOKED": return CoreWebView2WebErrorStatus.CertificateRevoked;
                default: return netError.Contains("ERR_CERT_") ? CoreWebView2WebErrorStatus.CertificateIsInvalid : CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}
