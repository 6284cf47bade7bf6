// Stand-in for Microsoft.Web.WebView2.WinForms (the WebView2 runtime is Windows-only): the WebView2 control over the
// Core stand-in. Chromium runs headless, so the control shows a picture of the page, taken after each navigation and
// every second while visible, scaled to the control; it does not take mouse or keyboard input.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Task initTask;
        private Uri source;
        private Bitmap shot;
        private bool shooting;
        private System.Windows.Forms.Timer timer;
        private double zoomFactor = 1.0;
        private Color defaultBackgroundColor = Color.White;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get
            {
                if (CoreWebView2 != null && System.Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out Uri now))
                {
                    return now;
                }
                return source;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }
                if (!value.IsAbsoluteUri)
                {
                    throw new ArgumentException("Only absolute URI is allowed", nameof(value));
                }
                source = value;
                if (CoreWebView2 != null)
                {
                    CoreWebView2.Navigate(value.AbsoluteUri);
                }
                else if (initTask == null)
                {
                    CoreWebView2.Forget(EnsureCoreWebView2Async());
                }
            }
        }

        public Color DefaultBackgroundColor
        {
            get { return defaultBackgroundColor; }
            set
            {
                defaultBackgroundColor = value;
                if (value.A == 255)
                {
                    BackColor = value;
                }
                ApplyBackground();
            }
        }

        public double ZoomFactor
        {
            get { return zoomFactor; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                zoomFactor = value;
                ApplyViewport();
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            return EnsureCoreWebView2Async(environment, null);
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions)
        {
            if (initTask == null)
            {
                initTask = InitAsync(environment);
            }
            return initTask;
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null)
            {
                throw new InvalidOperationException("The instance of CoreWebView2 is uninitialized and unable to complete this operation. See EnsureCoreWebView2Async.");
            }
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        private async Task InitAsync(CoreWebView2Environment environment)
        {
            CoreWebView2 core;
            try
            {
                if (environment == null)
                {
                    environment = await CoreWebView2Environment.CreateAsync();
                }
                core = await CoreWebView2.CreateAsync(environment, SynchronizationContext.Current);
                if (IsDisposed)
                {
                    core.Close();
                    throw new ObjectDisposedException(nameof(WebView2));
                }
            }
            catch (Exception ex)
            {
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(ex));
                throw;
            }
            CoreWebView2 = core;
            core.NavigationStarting += (s, e) => NavigationStarting?.Invoke(this, e);
            core.NavigationCompleted += (s, e) =>
            {
                NavigationCompleted?.Invoke(this, e);
                Snapshot();
            };
            core.WebMessageReceived += (s, e) => WebMessageReceived?.Invoke(this, e);
            ApplyBackground();
            ApplyViewport();
            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (s, e) =>
            {
                Form form = FindForm();
                if (Visible && (form == null || form.WindowState != FormWindowState.Minimized))
                {
                    Snapshot();
                }
            };
            timer.Start();
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            if (source != null)
            {
                core.Navigate(source.AbsoluteUri);
            }
        }

        private void ApplyBackground()
        {
            if (CoreWebView2 != null)
            {
                Color c = defaultBackgroundColor;
                var color = new Dictionary<string, object> { ["r"] = c.R, ["g"] = c.G, ["b"] = c.B, ["a"] = c.A / 255.0 };
                CoreWebView2.Forget(CoreWebView2.Page.Client.SendAsync("Emulation.setDefaultBackgroundColorOverride", new Dictionary<string, object> { ["color"] = color }));
            }
        }

        private void ApplyViewport()
        {
            if (CoreWebView2 != null)
            {
                int w = ClientSize.Width > 0 ? ClientSize.Width : 800, h = ClientSize.Height > 0 ? ClientSize.Height : 600;
                var size = new ViewPortOptions { Width = (int)Math.Ceiling(w / zoomFactor), Height = (int)Math.Ceiling(h / zoomFactor), DeviceScaleFactor = zoomFactor };
                CoreWebView2.Forget(CoreWebView2.Page.SetViewportAsync(size));
            }
        }

        private async void Snapshot()
        {
            if (shooting || CoreWebView2 == null || CoreWebView2.DialogOpen || CoreWebView2.Navigating || IsDisposed)
            {
                return;
            }
            shooting = true;
            try
            {
                // A capture can hang (behind a script dialog, or across a navigation): give it two seconds.
                var format = new Dictionary<string, object> { ["format"] = "jpeg", ["quality"] = 80 };
                Task<JsonElement> capture = CoreWebView2.Page.Client.SendAsync<JsonElement>("Page.captureScreenshot", format);
                CoreWebView2.Forget(capture);
                if (await Task.WhenAny(capture, Task.Delay(2000)) != capture)
                {
                    return;
                }
                byte[] data = Convert.FromBase64String((await capture).GetProperty("data").GetString());
                using (var stream = new MemoryStream(data))
                using (Image image = Image.FromStream(stream))
                {
                    Bitmap old = shot;
                    shot = new Bitmap(image);
                    old?.Dispose();
                }
                Invalidate();
            }
            catch (Exception)
            {
                // Navigating or closed: the next picture will do.
            }
            finally
            {
                shooting = false;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ApplyViewport();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (shot != null)
            {
                e.Graphics.DrawImage(shot, ClientRectangle);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer?.Dispose();
                CoreWebView2?.Close();
                shot?.Dispose();
                shot = null;
            }
            base.Dispose(disposing);
        }
    }
}
