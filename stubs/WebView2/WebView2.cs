// Stand-in for the WebView2 control, whose runtime is Windows-only. It renders nothing itself: it hands the
// browsing to Debian's headless Chromium over the DevTools protocol and paints Chromium's screenshots.
// Only the members that src/PDCN_Desktop.cs uses, under the package's namespaces, names and signatures.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public class WebView2RuntimeNotFoundException : Exception { public WebView2RuntimeNotFoundException(string message) : base(message) { } }
    /// <summary>
    /// These settings are only stored and nothing reads them, so Chromium keeps its own behaviour,
    /// unlike WebView2, which applies them.
    /// </summary>
    public class CoreWebView2Settings { public bool AreDevToolsEnabled { get; set; } public bool AreBrowserAcceleratorKeysEnabled { get; set; } public bool IsGeneralAutofillEnabled { get; set; } public bool IsPasswordAutosaveEnabled { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }

    public sealed class CoreWebView2Environment {
        internal const string Chromium = "/usr/bin/chromium";
        internal string UserDataFolder { get; private set; }

        public static string GetAvailableBrowserVersionString() {
            // The browser is always the one at the fixed Chromium path. WebView2 reports the
            // version of its installed runtime instead.
            if (!File.Exists(Chromium)) throw new WebView2RuntimeNotFoundException("Chromium is not installed.");
            // Chromium prints "Chromium 156.0.8078.149 built on …".
            using (var process = Process.Start(new ProcessStartInfo(Chromium, "--version") { UseShellExecute = false, RedirectStandardOutput = true })) return process.StandardOutput.ReadToEnd().Split(' ')[1];
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            // browserExecutableFolder is ignored here, while WebView2 uses it to locate the
            // runtime.
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    /// <summary>One page of Chromium, driven through a flat DevTools session on the browser's socket.</summary>
    public class CoreWebView2 {
        private readonly Control owner; private readonly ClientWebSocket socket = new ClientWebSocket(); private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> replies = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private int lastId; private string target, session; private bool reachable; private Task receiving;
        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        private CoreWebView2(Control owner) { this.owner = owner; Settings = new CoreWebView2Settings(); }

        internal static async Task<CoreWebView2> ConnectAsync(Control owner, Uri browser) {
            var core = new CoreWebView2(owner); await core.socket.ConnectAsync(browser, CancellationToken.None);
            core.receiving = Task.Run(() => core.Receive());
            JObject targets = await core.Send("Target.getTargets", null, null);
            core.target = (string)targets["targetInfos"].First(info => (string)info["type"] == "page")["targetId"];
            core.session = (string)(await core.Send("Target.attachToTarget", new { targetId = core.target, flatten = true }, null))["sessionId"];
            await core.Send("Page.enable", null, core.session);
            // Top-level documents pause here, so NavigationStarting can cancel them before they are requested.
            await core.Send("Fetch.enable", new { patterns = new[] { new { resourceType = "Document" } } }, core.session);
            await core.Send("Target.setDiscoverTargets", new { discover = true }, null);
            return core;
        }

        public void Navigate(string uri) { _ = Send("Page.navigate", new { url = uri }, session); }

        public async Task<string> ExecuteScriptAsync(string javaScript) {
            JObject result = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true }, session);
            // As in WebView2, undefined and a thrown error give "null", and a promise is not awaited.
            JToken value = result["exceptionDetails"] == null ? result["result"]["value"] : null;
            return value == null ? "null" : value.ToString(Formatting.None);
        }

        internal Task<JObject> Page(string method, object parameters) { return Send(method, parameters, session); }

        internal async Task<JObject> Send(string method, object parameters, string sessionId) {
            var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously); int id = Interlocked.Increment(ref lastId); replies[id] = reply;
            var message = new JObject { { "id", id }, { "method", method }, { "params", parameters == null ? new JObject() : JObject.FromObject(parameters) } };
            if (sessionId != null) message["sessionId"] = sessionId;
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            // ClientWebSocket allows one send at a time.
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); } finally { sending.Release(); }
            // Once the socket has closed, no reply is coming.
            if (await Task.WhenAny(reply.Task, receiving) != reply.Task) throw new InvalidOperationException("Chromium has closed.");
            return await reply.Task;
        }

        private async Task Receive() {
            var buffer = new byte[65536]; var text = new MemoryStream();
            try {
                while (true) {
                    WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, part.Count); if (!part.EndOfMessage) continue;
                    JObject message = JObject.Parse(Encoding.UTF8.GetString(text.ToArray())); text.SetLength(0);
                    TaskCompletionSource<JObject> reply;
                    if (message["id"] != null && replies.TryRemove((int)message["id"], out reply)) {
                        if (message["error"] != null) reply.TrySetException(new InvalidOperationException((string)message["error"]["message"])); else reply.TrySetResult((JObject)message["result"]);
                    // Events go to the control's UI thread, in the order they came, as WebView2 raises them.
                    } else owner.BeginInvoke(new Action(() => Raise((string)message["method"], message["params"])));
                }
            } catch (Exception) { } // The socket breaks when Chromium ends.
        }

        private async void Raise(string method, JToken data) {
            try {
                if (method == "Fetch.requestPaused") {
                    var navigation = new CoreWebView2NavigationStartingEventArgs { Uri = (string)data["request"]["url"] };
                    // The main frame's id is the page's target id; documents of inner frames are not asked about.
                    if ((string)data["frameId"] == target && NavigationStarting != null) NavigationStarting(this, navigation);
                    if (navigation.Cancel) await Page("Fetch.failRequest", new { requestId = (string)data["requestId"], errorReason = "BlockedByClient" });
                    else await Page("Fetch.continueRequest", new { requestId = (string)data["requestId"] });
                // A failed navigation commits Chromium's error page, which names the address it could not load.
                } else if (method == "Page.frameNavigated" && data["frame"]["parentId"] == null) reachable = data["frame"]["unreachableUrl"] == null;
                else if (method == "Page.loadEventFired" && NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = reachable });
                else if (method == "Target.targetCreated" && (string)data["targetInfo"]["type"] == "page" && (string)data["targetInfo"]["targetId"] != target) {
                    // If this is not Handled, the new page stays open in headless Chromium with no
                    // window, whereas WebView2 opens a popup window.
                    var window = new CoreWebView2NewWindowRequestedEventArgs();
                    if (NewWindowRequested != null) NewWindowRequested(this, window);
                    if (window.Handled) await Send("Target.closeTarget", new { targetId = (string)data["targetInfo"]["targetId"] }, null);
                }
            } catch (InvalidOperationException) { } // Chromium has closed with the window.
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        /// <summary>
        /// The control only paints a PNG screenshot taken each second and takes no mouse or
        /// keyboard input, unlike the interactive WebView2 control.
        /// </summary>
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 1000 };
        private Process chromium; private Image frame; private Size laidOut; private bool capturing;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2() { refresh.Tick += Screenshot; }

        /// <summary>
        /// The environment must not be null here because UserDataFolder is read from it, whereas
        /// WebView2 accepts null and creates a default environment.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 != null) return;
            var listening = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Without the last four flags this machine's closed network refuses Chromium.
            string arguments = "--headless --remote-debugging-port=0 --user-data-dir=\"" + environment.UserDataFolder + "\" --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync about:blank";
            chromium = new Process { StartInfo = new ProcessStartInfo(CoreWebView2Environment.Chromium, arguments) { UseShellExecute = false, RedirectStandardError = true }, EnableRaisingEvents = true };
            // Chromium names its socket on standard error: "DevTools listening on ws://127.0.0.1:PORT/devtools/browser/ID".
            chromium.ErrorDataReceived += (source, line) => { if (line.Data != null && line.Data.StartsWith("DevTools listening on ", StringComparison.Ordinal)) listening.TrySetResult(new Uri(line.Data.Substring(22))); };
            chromium.Exited += (source, args) => listening.TrySetException(new InvalidOperationException("Chromium has exited."));
            chromium.Start(); chromium.BeginErrorReadLine();
            CoreWebView2 = await CoreWebView2.ConnectAsync(this, await listening.Task);
            refresh.Start();
        }

        private async void Screenshot(object sender, EventArgs args) {
            if (capturing || !Visible) return; capturing = true;
            try {
                // The page is laid out at the control's size, so the screenshot fills it.
                if (ClientSize != laidOut) { laidOut = ClientSize; await CoreWebView2.Page("Emulation.setDeviceMetricsOverride", new { width = laidOut.Width, height = laidOut.Height, deviceScaleFactor = 1, mobile = false }); }
                JObject shot = await CoreWebView2.Page("Page.captureScreenshot", new { format = "png" });
                Image old = frame; frame = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)shot["data"]))); if (old != null) old.Dispose();
                Invalidate();
            } catch (InvalidOperationException) { // Chromium has closed with the window.
            } finally { capturing = false; }
        }

        protected override void OnPaint(PaintEventArgs args) { if (frame != null) args.Graphics.DrawImage(frame, 0, 0); base.OnPaint(args); }

        protected override void Dispose(bool disposing) {
            if (disposing && chromium != null) {
                refresh.Dispose();
                // Browser.close lets Chromium end its own helper processes; Kill is only the fallback.
                try { if (CoreWebView2 != null) Task.Run(() => CoreWebView2.Send("Browser.close", null, null)).Wait(2000); } catch (AggregateException) { }
                if (!chromium.WaitForExit(5000)) chromium.Kill();
                chromium.Dispose(); chromium = null;
            }
            base.Dispose(disposing);
        }
    }
}
