using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace CysaRia
{
    /// <summary>
    /// An invisible form with a WebView2 that loads a page and hands back its HTML once the page
    /// has loaded (callback and PageContentReady; null HTML when loading failed).
    /// </summary>
    public class HiddenBrowserForm : Form
    {
        private readonly WebView2 _webView = new WebView2 { Dock = DockStyle.Fill };

        public event Action<string, string> PageContentReady;

        /// <summary>True once the browser engine is up; also true after it failed to start, so waiters go on.</summary>
        public bool IsReady { get; private set; }

        public HiddenBrowserForm()
        {
            ShowInTaskbar = false;
            Opacity = 0;
            WindowState = FormWindowState.Minimized;
            Controls.Add(_webView);
            InitializeAsync();
        }

        private async void InitializeAsync()
        {
            try { await _webView.EnsureCoreWebView2Async(); }
            catch (Exception ex) { Form1.Logger.Warn("Hidden browser could not start: " + ex.Message); }
            IsReady = true;
        }

        public async Task LoadUrlAsync(string url, Action<string, string> callback)
        {
            string html = null;
            try
            {
                if (_webView.CoreWebView2 == null) throw new InvalidOperationException("browser engine not available");
                var loaded = new TaskCompletionSource<bool>();
                void OnCompleted(object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
                _webView.CoreWebView2.NavigationCompleted += OnCompleted;
                try
                {
                    _webView.CoreWebView2.Navigate(url);
                    if (await loaded.Task)
                        html = JsonConvert.DeserializeObject<string>(await _webView.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML"));
                }
                finally { _webView.CoreWebView2.NavigationCompleted -= OnCompleted; }
            }
            catch (Exception ex)
            {
                Form1.Logger.Warn($"Hidden browser could not load {url}: {ex.Message}");
            }
            callback?.Invoke(url, html);
            PageContentReady?.Invoke(url, html);
        }
    }
}
