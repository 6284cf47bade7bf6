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
        private Bitmap shot;
        private bool shooting;
        private System.Windows.Forms.Timer timer;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // A later call returns the first task whatever environment it is given, whereas
            // WebView2 throws ArgumentException when a different environment follows the first
            // one.
            return initTask ?? (initTask = InitAsync(environment));
        }

        private async Task InitAsync(CoreWebView2Environment environment)
        {
            CoreWebView2 core = await CoreWebView2.CreateAsync(environment ?? await CoreWebView2Environment.CreateAsync(), SynchronizationContext.Current);
            if (IsDisposed)
            {
                core.Close();
                throw new ObjectDisposedException(nameof(WebView2));
            }
            // Unlike WebView2, no CoreWebView2InitializationCompleted event is raised once the
            // core is ready; callers learn of it only through the returned task.
            CoreWebView2 = core;
            core.NavigationCompleted += (s, e) => Snapshot();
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
        }

        private void ApplyViewport()
        {
            if (CoreWebView2 != null)
            {
                var size = new ViewPortOptions { Width = ClientSize.Width > 0 ? ClientSize.Width : 800, Height = ClientSize.Height > 0 ? ClientSize.Height : 600 };
                CoreWebView2.Forget(CoreWebView2.Page.SetViewportAsync(size));
            }
        }

        private async void Snapshot()
        {
            if (shooting || CoreWebView2 == null || CoreWebView2.Navigating || IsDisposed)
            {
                return;
            }
            shooting = true;
            try
            {
                // A capture can hang (across a navigation): give it two seconds.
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
