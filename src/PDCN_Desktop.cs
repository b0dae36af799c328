/*
 * Runs a local web interface inside a desktop window. It parses the launch arguments and takes a
 * named mutex derived from the data folder, so only one window per folder can run. It then starts
 * a Node server script, waits for the server to print a loopback URL, and loads that URL in
 * WebView2 with navigation locked to the same origin. In smoke mode the window stays hidden, runs
 * a scripted page check, and writes an OK or FAIL line to the report file instead of showing
 * dialogs. Closing the form disposes the browser and the server, and a server that exits after
 * becoming ready closes the window with an error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        LaunchOptions options = null;
        try {
            options = LaunchOptions.Parse(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool created;
            // The mutex is held until Application.Run returns. A second launch with the same home
            // folder fails, while launches with different --home values can run side by side.
            using (new Mutex(true, options.InstanceName(), out created)) {
                if (!created) throw new InvalidOperationException("PDCN 已打开。");
                using (var window = new DesktopWindow(options)) {
                    Application.Run(window);
                    return window.Result;
                }
            }
        } catch (Exception error) {
            // options is still null when Parse itself threw, so argument errors always go to a
            // message box rather than a report file.
            if (options != null && options.SmokeReport != null) File.WriteAllText(options.SmokeReport, "FAIL " + error.Message, Encoding.UTF8);
            else MessageBox.Show(error.Message, "PDCN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

sealed class LaunchOptions {
    internal string WebRoot, Node, Pdcn, Home, BrowserProfile, SmokeReport;

    /// <summary>
    /// Arguments must come as name/value pairs, and each value is made absolute, so "--home data"
    /// resolves against the current directory. If a flag is repeated, the last value wins. A
    /// trailing name with no value, or a blank value, throws.
    /// </summary>
    internal static LaunchOptions Parse(string[] args) {
        string appDir = AppDomain.CurrentDomain.BaseDirectory;
        string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var result = new LaunchOptions { WebRoot = appDir, Home = Path.Combine(data, "PDCN", "web"), BrowserProfile = Path.Combine(data, "PDCN", "desktop-webview2") };
        bool home = false, browser = false;
        for (int i = 0; i < args.Length; i++) {
            string name = args[i];
            // This increment consumes the value, and the loop's own increment then moves on to the
            // next name.
            if (++i == args.Length || string.IsNullOrWhiteSpace(args[i])) throw new ArgumentException("PDCN 启动参数缺少路径。");
            string value = Path.GetFullPath(args[i]);
            switch (name) {
                case "--web-root": result.WebRoot = value; break;
                case "--node": result.Node = value; break;
                case "--pdcn": result.Pdcn = value; break;
                case "--home": result.Home = value; home = true; break;
                case "--profile": result.BrowserProfile = value; browser = true; break;
                case "--smoke": result.SmokeReport = value; break;
                default: throw new ArgumentException("无法识别 PDCN 启动参数。");
            }
        }
        // A smoke run must name both folders explicitly, so the test never shares the default home
        // or browser profile under LocalApplicationData.
        if (result.SmokeReport != null && (!home || !browser)) throw new ArgumentException("后台测试需要指定独立的 --home 和 --profile 路径。");
        result.Pdcn = result.Pdcn ?? Path.Combine(result.WebRoot, "bin", "pdcn.exe");
        string local = Path.Combine(appDir, "runtime", "node.exe");
        // The bundled runtime\node.exe next to the executable is preferred. Otherwise the bare
        // name is left for process start to resolve.
        result.Node = result.Node ?? (File.Exists(local) ? local : "node.exe");
        return result;
    }

    internal string InstanceName() {
        using (var hash = SHA256.Create()) {
            // The key is normalised so that "C:\a\" and "c:\A" give the same name: full path, no
            // trailing separator, invariant upper case. The SHA-256 hex digest, 64 characters,
            // keeps the name short and free of backslashes after the "Local\" session prefix.
            string key = Path.GetFullPath(Home).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
            byte[] digest = hash.ComputeHash(Encoding.UTF8.GetBytes(key));
            return "Local\\PDCN.Desktop." + BitConverter.ToString(digest).Replace("-", "");
        }
    }
}

sealed class DesktopWindow : Form {
    private readonly LaunchOptions options;
    private readonly WebView2 browser;
    private readonly Label startup;
    private LocalServer server;
    private bool closing;
    internal int Result { get; private set; }

    internal DesktopWindow(LaunchOptions options) {
        this.options = options; Text = "PDCN"; ClientSize = new Size(1120, 760); MinimumSize = new Size(710, 530); StartPosition = FormStartPosition.CenterScreen;
        // Together with ShowWithoutActivation, this keeps a smoke run invisible, absent from the
        // taskbar, and from taking focus.
        if (options.SmokeReport != null) { ShowInTaskbar = false; Opacity = 0; }
        browser = new WebView2 { Dock = DockStyle.Fill }; startup = new Label { Dock = DockStyle.Fill, Text = "正在打开 PDCN…", TextAlign = ContentAlignment.MiddleCenter };
        // The label covers the browser until the first navigation succeeds.
        Controls.Add(browser); Controls.Add(startup); startup.BringToFront();
        Shown += Start;
    }

    protected override bool ShowWithoutActivation { get { return options.SmokeReport != null; } }

    /// <summary>
    /// This runs once on Shown as async void, so every failure must be caught and routed to Fail.
    /// After each await it checks closing, because OnFormClosing may already have disposed the
    /// browser and the server.
    /// </summary>
    private async void Start(object sender, EventArgs args) {
        try {
            // This is called only to throw WebView2RuntimeNotFoundException early, before any
            // server process is started, when no runtime is installed.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            server = LocalServer.Start(options);
            server.Exited += OnServerExit;
            Uri address = await server.WaitUntilReady();
            if (closing) return;
            // The browser profile folder is used as the WebView2 user data folder, which keeps
            // smoke runs apart from normal use.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, options.BrowserProfile);
            if (closing) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (closing) return;
            CoreWebView2 core = browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.NavigationStarting += (source, navigation) => {
                Uri target; if (!Uri.TryCreate(navigation.Uri, UriKind.Absolute, out target) || target.Scheme != address.Scheme || target.Host != address.Host || target.Port != address.Port) navigation.Cancel = true;
            };
            // Marking popups as handled without supplying a window suppresses them.
            core.NewWindowRequested += (source, navigation) => navigation.Handled = true;
            // RunContinuationsAsynchronously keeps the code after the await from running inline
            // inside the NavigationCompleted event.
            var navigated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            core.NavigationCompleted += (source, navigation) => navigated.TrySetResult(navigation.IsSuccess);
            core.Navigate(address.AbsoluteUri);
            Task completed = await Task.WhenAny(navigated.Task, Task.Delay(15000));
            // Both a timeout and a failed navigation end up as the same exception.
            if (completed != navigated.Task || !await navigated.Task) throw new InvalidOperationException("无法加载 PDCN 本机页面。");
            if (closing) return;
            startup.Visible = false;
            if (options.SmokeReport != null) {
                // The outcome of the async check is published on window.pdcnDesktopSmoke instead
                // of being returned, and the loop below polls for it.
                await core.ExecuteScriptAsync(@"(async () => {
                    const response = await fetch('/api', {
                        method: 'POST', headers: { 'Content-Type': 'application/json', 'X-PDCN-Request': '1' },
                        body: JSON.stringify({ action: 'groups' }),
                    });
                    const result = await response.json();
                    if (!response.ok || !Array.isArray(result.groups)) return false;
                    const language = document.getElementById('language-select');
                    const create = document.querySelector('[data-open-dialog=create-dialog]');
                    const dialog = document.getElementById('create-dialog');
                    const form = document.getElementById('create-form');
                    const nickname = form?.elements.namedItem('displayName');
                    const avatar = form?.querySelector('[data-avatar-preview]');
                    if (!language || !create || !dialog || !nickname || !avatar) return false;
                    for (let attempt = 0; attempt < 40 && create.disabled; attempt++) {
                        await new Promise(resolve => setTimeout(resolve, 50));
                    }
                    language.value = 'en';
                    language.dispatchEvent(new Event('change', { bubbles: true }));
                    if (document.documentElement.lang !== 'en' || create.textContent.trim() !== 'New group') return false;
                    create.click();
                    nickname.value = 'Ada';
                    nickname.dispatchEvent(new Event('input', { bubbles: true }));
                    return dialog.open && avatar.textContent.trim() === 'A' && avatar.classList.contains('avatar-token');
                })().then(result => { window.pdcnDesktopSmoke = result; }, () => { window.pdcnDesktopSmoke = false; });");
                bool passed = false;
                // ExecuteScriptAsync returns JSON text, so the marker reads "true" or "false" once
                // set and something else, such as "null", while pending. Polling gives up after 80
                // tries spaced 100 ms apart.
                for (int attempt = 0; attempt < 80; attempt++) {
                    string marker = await core.ExecuteScriptAsync("window.pdcnDesktopSmoke");
                    if (marker == "false") break;
                    if (marker == "true") { passed = true; break; }
                    await Task.Delay(100);
                }
                if (!passed) throw new InvalidOperationException("桌面窗口未通过本机服务检查。");
                // The report records the port the server chose and the server's process id.
                File.WriteAllText(options.SmokeReport, "OK WebView2 PDCN " + address.Port + " serverPid=" + server.Id, Encoding.UTF8);
                Close();
            }
        } catch (WebView2RuntimeNotFoundException) { Fail("此电脑缺少 Microsoft Edge WebView2 运行时。");
        } catch (Exception error) { Fail(error.Message); }
    }

    /// <summary>
    /// Process.Exited is not raised on the UI thread, so Fail is marshalled with BeginInvoke. The
    /// catch covers a handle destroyed between the check and the call.
    /// </summary>
    private void OnServerExit(object sender, EventArgs args) {
        if (!IsHandleCreated || closing) return;
        try { BeginInvoke(new Action(() => Fail("PDCN 本机服务已关闭。"))); } catch (InvalidOperationException) {}
    }
    private void Fail(string message) {
        // The closing guard makes this run at most once, and Result = 1 becomes Main's exit code.
        if (closing) return; Result = 1;
        if (options.SmokeReport != null) File.WriteAllText(options.SmokeReport, "FAIL " + message, Encoding.UTF8);
        else MessageBox.Show(this, message, "PDCN", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }
    protected override void OnFormClosing(FormClosingEventArgs args) {
        // closing is set first, so server exit events and pending Start continuations raised
        // during disposal do nothing.
        closing = true; browser.Dispose(); if (server != null) server.Dispose(); base.OnFormClosing(args);
    }
}

sealed class LocalServer : IDisposable {
    private const string ReadyPrefix = "PDCN Web ";
    private readonly Process process; private readonly ProcessJob job;
    /// <summary>
    /// This completes exactly once: with the URL from the first valid ready line, or with an
    /// exception if the process exits before that.
    /// </summary>
    private readonly TaskCompletionSource<Uri> ready = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
    internal event EventHandler Exited;
    internal int Id { get { return process.Id; } }

    private LocalServer(Process process, ProcessJob job) {
        this.process = process; this.job = job;
        process.OutputDataReceived += ReadOutput;
        // Standard error is read and discarded so the redirected pipe is drained.
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs line) { };
        // Before readiness, an exit faults ready and WaitUntilReady throws. Once ready has a
        // result TrySetException returns false, and only then is the exit forwarded to Exited
        // listeners.
        process.Exited += delegate(object sender, EventArgs args) { if (!ready.TrySetException(new InvalidOperationException("无法启动 PDCN 本机服务。")) && Exited != null) Exited(this, args); };
    }

    internal static LocalServer Start(LaunchOptions options) {
        string script = Path.Combine(options.WebRoot, "server.mjs");
        if (!File.Exists(script) || !File.Exists(options.Pdcn)) throw new FileNotFoundException("请把 PDCN 压缩包完整解压到同一个文件夹后再打开。");
        // Port 0 lets the server choose its port, which is then learned from the ready line.
        string[] values = { script, "--port", "0", "--home", options.Home, "--pdcn", options.Pdcn };
        var quoted = new System.Collections.Generic.List<string>(); foreach (string value in values) quoted.Add(Quote(value));
        var psi = new ProcessStartInfo(options.Node, string.Join(" ", quoted)) { WorkingDirectory = options.WebRoot, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true }; ProcessJob job = new ProcessJob(); var result = new LocalServer(process, job);
        // If starting, adding to the job or beginning the reads fails, the half-built server is
        // disposed before rethrowing. Win32Exception, raised for example when node.exe cannot be
        // found, is turned into a readable message.
        try { try { process.Start(); } catch (System.ComponentModel.Win32Exception) { throw new InvalidOperationException("无法启动 PDCN。请检查随程序提供的 Node.js 文件夹。"); } job.Add(process); process.BeginOutputReadLine(); process.BeginErrorReadLine(); return result; } catch { result.Dispose(); throw; }
    }

    private void ReadOutput(object sender, DataReceivedEventArgs output) {
        if (output.Data == null || !output.Data.StartsWith(ReadyPrefix, StringComparison.Ordinal)) return;
        string value = output.Data.Substring(ReadyPrefix.Length); Uri uri;
        if (Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "http" && uri.Host == "127.0.0.1" && uri.Port > 0 && value == "http://127.0.0.1:" + uri.Port.ToString(CultureInfo.InvariantCulture)) ready.TrySetResult(uri);
    }

    internal async Task<Uri> WaitUntilReady() {
        if (await Task.WhenAny(ready.Task, Task.Delay(15000)) != ready.Task) throw new InvalidOperationException("PDCN 本机服务启动超时。");
        return await ready.Task;
    }

    /// <summary>
    /// This quotes one argument for the Windows command-line parser. Backslashes are doubled only
    /// before a quote or the closing quote. Traced: a\"b becomes "a\\\"b", and C:\dir\ becomes
    /// "C:\dir\\".
    /// </summary>
    internal static string Quote(string argument) {
        var result = new StringBuilder("\""); int slashes = 0;
        foreach (char value in argument) {
            if (value == '\\') slashes++;
            else {
                if (value == '"') result.Append('\\', 2 * slashes + 1); else result.Append('\\', slashes);
                result.Append(value); slashes = 0;
            }
        }
        return result.Append('\\', 2 * slashes).Append('"').ToString();
    }

    public void Dispose() {
        job.Dispose();
        // The process may have already exited or never started. The exceptions raised in those
        // cases are ignored, so Dispose can run from the failed-start path too.
        try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        process.Dispose();
    }
}
