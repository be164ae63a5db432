// Stand-in for the Microsoft Edge WebView2 control and its runtime, which can't run on this machine.
// It fetches a page over HTTP, takes its title, and shows the page's text and links as plain controls.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores all three arguments and always returns a new environment; the WebView2 library's
        /// CreateAsync throws WebView2RuntimeNotFoundException when no runtime is installed, which
        /// never happens here.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly Control view;

        public CoreWebView2(Control view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler DocumentTitleChanged;
        public event EventHandler ProcessFailed;

        /// <summary>
        /// ProcessFailed here means a download failed; in WebView2 it reports a failed browser
        /// process, and a page that cannot load ends navigation unsuccessfully instead.
        /// </summary>
        public async void Navigate(string uri)
        {
            string html;
            try
            {
                using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    html = await client.DownloadStringTaskAsync(uri);
                }
            }
            catch (WebException)
            {
                ProcessFailed?.Invoke(this, EventArgs.Empty);
                return;
            }

            DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", Html).Groups[1].Value.Trim());
            DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
            Show(new Uri(uri), Regex.Replace(html, "<(head|script|style)\\b.*?</\\1>", "", Html));
        }

        private void Show(Uri page, string body)
        {
            FlowLayoutPanel content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            foreach (Match part in Regex.Matches(body, "<a\\b([^>]*)>(.*?)</a>|<[^>]*>|[^<]+", Html))
            {
                string text = WebUtility.HtmlDecode(Regex.Replace(part.Groups[2].Success ? part.Groups[2].Value : part.Value, "<[^>]*>", "").Trim());
                if (text.Length == 0)
                {
                    continue;
                }

                if (!part.Groups[2].Success)
                {
                    content.Controls.Add(new Label { Text = text, AutoSize = true });
                    continue;
                }

                string target = new Uri(page, WebUtility.HtmlDecode(Regex.Match(part.Groups[1].Value, "href=\"([^\"]*)\"", Html).Groups[1].Value)).AbsoluteUri;
                bool newWindow = Regex.IsMatch(part.Groups[1].Value, "target=\"_blank\"", Html);
                LinkLabel link = new LinkLabel { Text = text, AutoSize = true };
                link.LinkClicked += delegate
                {
                    if (newWindow)
                    {
                        NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(target));
                    }
                    else
                    {
                        Navigate(target);
                    }
                };
                content.Controls.Add(link);
            }

            while (view.Controls.Count > 0)
            {
                view.Controls[0].Dispose();
            }
            view.Controls.Add(content);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// Stored but never applied, unlike WebView2, where it scales the page.
        /// </summary>
        public double ZoomFactor { get; set; }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
