/*
 * Opens a maximised window that hosts a WebView2 browser on a local Node web service, starting
 * that service first when its health endpoint does not answer. Main sets DPI awareness and
 * process-wide exception handlers, then runs ElleRaForm. When the form is shown, InitialiseAsync
 * waits on EnsureServerAsync. That method probes the health URL, and if needed launches
 * runtime\node.exe with server.js and polls until it is healthy or the process exits. Only after
 * that succeeds is WebView2 created and the loading panel swapped for the browser.
 * GetRootDirectory gives the icon lookup and the server launch the same install root.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class DesktopProgram
{
    private const string AppKind = "driver";
    private const string AppTitle = "ElleRa Driver";
    private const string RelativeUrl = "/driver/";
    private const string IconName = "ElleRa-Driver.ico";

    private const string BaseUrl = "http://localhost:4173";
    private const string HealthUrl = "http://localhost:4173/api/health";
    private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new IntPtr(-4);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiFlag);

    [System.Runtime.InteropServices.DllImport("shcore.dll", SetLastError = true)]
    private static extern int SetProcessDpiAwareness(int awareness);

    /// <summary>
    /// Tries the per-monitor API on Windows 10 or later and returns only if it reports success.
    /// Otherwise it falls back to SetProcessDpiAwareness. A missing DLL or entry point is swallowed
    /// at each step so the program still starts where neither API exists. Main calls this before
    /// the form is created, so the setting applies to every window.
    /// </summary>
    private static void ConfigureDpiAwareness()
    {
        try
        {
            if (Environment.OSVersion.Version.Major >= 10 && SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2))
            {
                return;
            }
        }
        catch (EntryPointNotFoundException)
        {
        }
        catch (DllNotFoundException)
        {
        }

        try
        {
            // The return code is ignored, so a failure here leaves the default DPI behaviour in
            // place.
            SetProcessDpiAwareness(2);
        }
        catch (EntryPointNotFoundException)
        {
        }
        catch (DllNotFoundException)
        {
        }
    }

    [STAThread]
    private static void Main()
    {
        ConfigureDpiAwareness();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process. The AppDomain handler below covers other threads, and its ExceptionObject may
        // not be an Exception, hence the fallback.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate (object _, System.Threading.ThreadExceptionEventArgs e) { ShowFatal(e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += delegate (object _, UnhandledExceptionEventArgs e) { ShowFatal(e.ExceptionObject as Exception ?? new Exception("Unknown error")); };

        using (ElleRaForm form = new ElleRaForm())
        {
            Application.Run(form);
        }
    }

    /// <summary>
    /// A failure while showing the dialog is swallowed, so the handler itself never throws.
    /// </summary>
    private static void ShowFatal(Exception exception)
    {
        try
        {
            MessageBox.Show(exception.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        catch
        {
        }
    }

    private sealed class ElleRaForm : Form
    {
        private readonly WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingTitle;
        private readonly Label loadingText;
        /// <summary>
        /// Set only when this form launched the server; it stays null if a server was already
        /// answering.
        /// </summary>
        private Process serverProcess;

        public ElleRaForm()
        {
            webView = new WebView2();
            loadingPanel = new Panel();
            loadingTitle = new Label();
            loadingText = new Label();

            Text = AppTitle;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1024, 700);
            BackColor = Color.FromArgb(238, 241, 239);
            AutoScaleMode = AutoScaleMode.Dpi;

            // The icon is optional; without the file the form keeps its default icon.
            string iconPath = Path.Combine(GetRootDirectory(), "installers", "windows", IconName);
            if (File.Exists(iconPath))
            {
                Icon = new Icon(iconPath);
            }

            webView.Dock = DockStyle.Fill;
            // Hidden so the loading panel behind it shows until InitialiseAsync succeeds and swaps
            // their visibility.
            webView.Visible = false;
            Controls.Add(webView);

            loadingPanel.Dock = DockStyle.Fill;
            loadingPanel.BackColor = Color.FromArgb(238, 241, 239);
            loadingTitle.Text = "ElleRa";
            loadingTitle.Font = new Font("Segoe UI Semibold", 26, FontStyle.Bold);
            loadingTitle.ForeColor = Color.FromArgb(15, 43, 37);
            loadingTitle.AutoSize = true;
            loadingText.Text = "Starting your workspace…";
            loadingText.Font = new Font("Segoe UI", 11);
            loadingText.ForeColor = Color.FromArgb(82, 105, 99);
            loadingText.AutoSize = true;
            loadingPanel.Controls.Add(loadingTitle);
            loadingPanel.Controls.Add(loadingText);
            Controls.Add(loadingPanel);
            loadingPanel.Resize += delegate { PositionLoadingContent(); };
            // Starting on Shown lets the loading panel paint before the health check and any
            // server start wait, which can take many seconds.
            Shown += async delegate { await InitialiseAsync(); };
            FormClosing += delegate { webView.Dispose(); };
        }

        private void PositionLoadingContent()
        {
            // Centres each label, with at least 32 px of margin. For example, a 1000 px panel and
            // a 200 px title give Left 400, while a 50 px panel gives Max(32, -75) = 32. The 90
            // stands in for the height of the title and text together.
            loadingTitle.Left = Math.Max(32, (loadingPanel.ClientSize.Width - loadingTitle.Width) / 2);
            loadingTitle.Top = Math.Max(32, (loadingPanel.ClientSize.Height - 90) / 2);
            loadingText.Left = Math.Max(32, (loadingPanel.ClientSize.Width - loadingText.Width) / 2);
            loadingText.Top = loadingTitle.Bottom + 12;
        }

        private async Task InitialiseAsync()
        {
            PositionLoadingContent();
            // Without a healthy server the window is never shown; the user is told and the form
            // closes.
            bool ready = await EnsureServerAsync();
            if (!ready)
            {
                MessageBox.Show("ElleRa could not start its local service. Restart Windows and try again. If the problem continues, reinstall ElleRa.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
                return;
            }

            try
            {
                // The profile folder is keyed by AppKind, giving this window its own cookies and
                // storage under LocalApplicationData\ElleRa\WebView2\driver.
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElleRa", "WebView2", AppKind);
                Directory.CreateDirectory(userDataFolder);
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                await webView.EnsureCoreWebView2Async(environment);
                webView.ZoomFactor = 1.0;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
                webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                // A blank page title falls back to AppTitle; otherwise the title reads "<page
                // title> — ElleRa".
                webView.CoreWebView2.DocumentTitleChanged += delegate { string title = webView.CoreWebView2.DocumentTitle; Text = string.IsNullOrWhiteSpace(title) ? AppTitle : title + " — ElleRa"; };
                webView.CoreWebView2.ProcessFailed += delegate { MessageBox.Show("The ElleRa window stopped unexpectedly. Reopen the application.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation); };
                webView.Source = new Uri(BaseUrl + RelativeUrl);
                webView.Visible = true;
                loadingPanel.Visible = false;
                webView.Focus();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show("Microsoft Edge WebView2 Runtime is required. Install Microsoft Edge or the WebView2 Runtime, then reopen ElleRa.", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
            }
        }

        /// <summary>
        /// Links to localhost:4173 open in this view, other http or https links go to the default
        /// browser through the shell, and any other scheme is suppressed. If parsing or launching
        /// throws, Handled is reset to false, so WebView2 applies its default new-window handling.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            try
            {
                Uri requested = new Uri(e.Uri);
                if (requested.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && requested.Port == 4173)
                {
                    e.Handled = true;
                    webView.CoreWebView2.Navigate(e.Uri);
                }
                else if (requested.Scheme == Uri.UriSchemeHttp || requested.Scheme == Uri.UriSchemeHttps)
                {
                    e.Handled = true;
                    Process.Start(new ProcessStartInfo(requested.AbsoluteUri) { UseShellExecute = true });
                }
                else
                {
                    e.Handled = true;
                }
            }
            catch
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Reuses any server already answering on the port. It launches node only when both files
        /// exist, then returns true once a probe succeeds.
        /// </summary>
        private async Task<bool> EnsureServerAsync()
        {
            if (await IsServerHealthyAsync()) return true;

            string root = GetRootDirectory();
            string node = Path.Combine(root, "runtime", "node.exe");
            string server = Path.Combine(root, "server.js");
            // Returns false without launching anything when the bundled runtime or script is
            // absent.
            if (!File.Exists(node) || !File.Exists(server)) return false;

            // The script path is quoted so install roots with spaces are passed as one argument.
            ProcessStartInfo start = new ProcessStartInfo { FileName = node, Arguments = "--no-warnings \"" + server + "\"", WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            start.EnvironmentVariables["NODE_ENV"] = "production";
            // The server listens only on loopback. PORT must match the 4173 hard-coded in BaseUrl,
            // HealthUrl and OnNewWindowRequested.
            start.EnvironmentVariables["HOST"] = "127.0.0.1";
            start.EnvironmentVariables["PORT"] = "4173";
            start.EnvironmentVariables["ELLERA_HOME"] = root;
            start.EnvironmentVariables["ELLERA_NODE"] = node;
            serverProcess = Process.Start(start);
            if (serverProcess == null) return false;

            string dataDirectory = Path.Combine(root, "data");
            Directory.CreateDirectory(dataDirectory);
            // The PID of the launched process goes to data\server.pid, replacing any earlier file.
            File.WriteAllText(Path.Combine(dataDirectory, "server.pid"), serverProcess.Id.ToString());

            // Up to 80 polls 200 ms apart is about 16 s of delay, plus up to 1.2 s per probe. It
            // stops early with false if node exits, since no server can then appear.
            for (int attempt = 0; attempt < 80; attempt++)
            {
                await Task.Delay(200);
                if (await IsServerHealthyAsync()) return true;
                if (serverProcess.HasExited) return false;
            }
            return false;
        }

        /// <summary>
        /// Only a 200 OK counts as healthy. Refused connections, timeouts and error statuses all
        /// surface as exceptions here and return false. The blocking GetResponse runs on the thread
        /// pool so the UI thread stays responsive.
        /// </summary>
        private static async Task<bool> IsServerHealthyAsync()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(HealthUrl);
                request.Timeout = 1200;
                request.ReadWriteTimeout = 1200;
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)await Task.Run(() => request.GetResponse()))
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If the executable sits in a folder named desktop (any case), the root is its parent, so
        /// C:\App\desktop\ gives C:\App. Otherwise the executable's own folder is the root. TrimEnd
        /// drops the trailing separator so Name returns the folder name, not an empty string.
        /// </summary>
        private static string GetRootDirectory()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            DirectoryInfo desktop = new DirectoryInfo(baseDir);
            if (desktop.Name.Equals("desktop", StringComparison.OrdinalIgnoreCase) && desktop.Parent != null) return desktop.Parent.FullName;
            return baseDir;
        }
    }
}
