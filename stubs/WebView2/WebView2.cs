/*
 * Stand-in for the Microsoft Edge WebView2 SDK, which is Windows-only: the members Desktop.cs calls,
 * in the same namespaces. The real work is handed to Debian's Chromium through the DevTools protocol.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { Document }
    /// <summary>
    /// These settings are only stored and nothing here passes them to Chromium, whereas WebView2
    /// applies them to its page.
    /// </summary>
    public class CoreWebView2Settings { public bool AreDevToolsEnabled { get; set; } public bool AreDefaultContextMenusEnabled { get; set; } public bool IsStatusBarEnabled { get; set; } }
    public class CoreWebView2WebResourceResponse { internal Stream Content; internal int Status; internal string Reason, Headers; }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs { public CoreWebView2WebResourceResponse Response { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
        public string TryGetWebMessageAsString() { return CoreWebView2.Json.DeserializeObject(WebMessageAsJson) as string ?? throw new ArgumentException("The message is not a string."); }
    }
    public class CoreWebView2Environment {
        internal string Browser, Data;
        // Chromium needs no loader DLL.
        public static void SetLoaderDllFolderPath(string folderPath) { }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) { Directory.CreateDirectory(userDataFolder); return Task.FromResult(new CoreWebView2Environment { Browser = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium"), Data = userDataFolder }); }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) { return new CoreWebView2WebResourceResponse { Content = content, Status = statusCode, Reason = reasonPhrase, Headers = headers }; }
    }
    public class CoreWebView2 {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly Dictionary<int, TaskCompletionSource<D>> calls = new Dictionary<int, TaskCompletionSource<D>>();
        readonly List<string> filters = new List<string>();
        int last; string source;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // Connects to the page target and gives every later document window.chrome.webview.
        internal async Task Start(Uri page) {
            await socket.ConnectAsync(page, CancellationToken.None); Receive();
            foreach (var m in new[] { "Page.enable", "Runtime.enable", "Fetch.enable" }) await Call(m);
            await Call("Target.setDiscoverTargets", new { discover = true });
            await Call("Runtime.addBinding", new { name = "webviewPost" });
            await Call("Page.addScriptToEvaluateOnNewDocument", new { source = "(window.chrome=window.chrome||{}).webview=Object.assign(new EventTarget(),{postMessage:m=>webviewPost(JSON.stringify(m))})" });
        }
        // One send at a time; the answer comes back through Receive.
        internal async Task<D> Call(string method, object args = null) {
            var t = new TaskCompletionSource<D>(); calls[++last] = t;
            var b = Encoding.UTF8.GetBytes(Json.Serialize(new { id = last, method, @params = args ?? new object() }));
            await sending.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None); } finally { sending.Release(); }
            return await t.Task;
        }
        // Started on the UI thread, so its events are raised there; it ends when Chromium closes the socket.
        async void Receive() {
            var buffer = new byte[65536]; var m = new MemoryStream();
            try {
                while (true) {
                    var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    m.Write(buffer, 0, r.Count); if (!r.EndOfMessage) continue;
                    var d = (D)Json.DeserializeObject(Encoding.UTF8.GetString(m.ToArray())); m.SetLength(0);
                    if (!d.TryGetValue("id", out var id)) On((string)d["method"], (D)d["params"]);
                    else if (calls.TryGetValue((int)id, out var t)) { calls.Remove((int)id); if (d.TryGetValue("error", out var e)) t.SetException(new InvalidOperationException(Json.Serialize(e))); else t.SetResult((D)d["result"]); }
                }
            } catch (WebSocketException) { }
        }
        void On(string method, D p) {
            switch (method) {
                case "Page.frameNavigated": var frame = (D)p["frame"]; if (!frame.ContainsKey("parentId")) source = (string)frame["url"]; break;
                // The event arguments carry no success flag or error status here, unlike WebView2,
                // which reports whether the navigation succeeded.
                case "Page.loadEventFired": NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()); break;
                case "Runtime.bindingCalled": WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = (string)p["payload"] }); break;
                case "Target.targetCreated":
                    var target = (D)p["targetInfo"];
                    if ((string)target["type"] != "page" || !target.ContainsKey("openerId")) break;
                    // Chromium has already opened the new window when this event is raised, so
                    // Handled only closes it afterwards, whereas in WebView2 setting Handled keeps
                    // the window from opening; the arguments also carry no Uri.
                    var w = new CoreWebView2NewWindowRequestedEventArgs(); NewWindowRequested?.Invoke(this, w);
                    if (w.Handled) _ = Call("Target.closeTarget", new { targetId = target["targetId"] });
                    break;
                case "Fetch.requestPaused":
                    var id = p["requestId"]; var url = (string)((D)p["request"])["url"]; var type = (string)p["resourceType"];
                    if (type == "Document") {
                        var n = new CoreWebView2NavigationStartingEventArgs { Uri = url }; NavigationStarting?.Invoke(this, n);
                        if (n.Cancel) { _ = Call("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }); break; }
                    }
                    var q = new CoreWebView2WebResourceRequestedEventArgs();
                    if (filters.Contains(type + " " + url)) WebResourceRequested?.Invoke(this, q);
                    var s = q.Response; if (s == null) { _ = Call("Fetch.continueRequest", new { requestId = id }); break; }
                    var body = new MemoryStream(); s.Content.CopyTo(body);
                    var headers = s.Headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.Split(new[] { ':' }, 2)).Select(h => new { name = h[0].Trim(), value = h[1].Trim() }).ToArray();
                    _ = Call("Fetch.fulfillRequest", new { requestId = id, responseCode = s.Status, responsePhrase = s.Reason, responseHeaders = headers, body = Convert.ToBase64String(body.ToArray()) });
                    break;
            }
        }
        /// <summary>
        /// The filter is compared as one exact string of context and uri, so a filter with a *
        /// wildcard matches no request here, whereas WebView2 accepts wildcards.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { filters.Add(resourceContext + " " + uri); }
        public void PostWebMessageAsString(string webMessageAsString) { _ = Call("Runtime.evaluate", new { expression = "chrome.webview.dispatchEvent(new MessageEvent('message',{data:" + Json.Serialize(webMessageAsString) + "}))" }); }
        public async Task<string> ExecuteScriptAsync(string javaScript) { var r = (D)(await Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true }))["result"]; return r.TryGetValue("value", out var v) ? Json.Serialize(v) : "null"; }
        public void Navigate(string uri) { _ = Call("Page.navigate", new { url = uri }); }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        Process chromium;
        /// <summary>
        /// This value is kept but has no effect here, unlike the WebView2 control, which uses it to
        /// allow or block dropping files on the page.
        /// </summary>
        public bool AllowExternalDrop { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        // Chromium opens its window over the control, or runs headless when the form is transparent.
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            var port = Path.Combine(environment.Data, "DevToolsActivePort"); File.Delete(port);
            var r = RectangleToScreen(ClientRectangle);
            // The Chromium window is placed once, at the control's screen bounds at this moment,
            // and does not follow later moves or resizes of the form, unlike the WebView2 control,
            // which is hosted inside it.
            chromium = Process.Start(new ProcessStartInfo(environment.Browser, "--app=data:, --test-type --remote-debugging-port=0 --user-data-dir=\"" + environment.Data + "\" --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync " + (FindForm().Opacity == 0 ? "--headless" : "--window-position=" + r.X + "," + r.Y + " --window-size=" + r.Width + "," + r.Height)) { UseShellExecute = false });
            string[] lines;
            while ((lines = File.Exists(port) ? File.ReadAllLines(port) : null) == null || lines.Length < 2) { if (chromium.HasExited) throw new InvalidOperationException("Chromium exited with code " + chromium.ExitCode + "."); await Task.Delay(100); }
            string page;
            while ((page = ((object[])CoreWebView2.Json.DeserializeObject(await new WebClient { Proxy = null }.DownloadStringTaskAsync("http://127.0.0.1:" + lines[0] + "/json/list"))).Cast<D>().Where(t => (string)t["type"] == "page").Select(t => (string)t["webSocketDebuggerUrl"]).FirstOrDefault()) == null) await Task.Delay(100);
            var core = new CoreWebView2(); await core.Start(new Uri(page)); CoreWebView2 = core;
            // The page comes back over the form whenever the form is activated, such as after a Save dialog.
            FindForm().Activated += (o, e) => core.Call("Page.bringToFront");
        }
        // Chromium is asked to close, so that it writes the page's storage out; killed only if it does not.
        protected override void Dispose(bool disposing) { if (chromium != null && !chromium.HasExited) { CoreWebView2?.Call("Browser.close"); if (!chromium.WaitForExit(5000)) chromium.Kill(); } base.Dispose(disposing); }
    }
}
