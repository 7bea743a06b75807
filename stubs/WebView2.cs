/*
 * Stand-in for the WebView2 WinForms control on this machine, backed by Debian's Chromium over
 * the DevTools protocol; compiled into Setup only when not building on Windows. Chromium runs as
 * a frameless app window over the control. Only the members SetupForm uses exist.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private CoreWebView2? core;
        /// <summary>
        /// This is read only once, in EnsureCoreWebView2Async, so a later change has no effect
        /// here, unlike WebView2, which applies a new colour when it is set.
        /// </summary>
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (core != null) return;
            // The Chromium window is placed once, over the control's screen rectangle at this
            // moment, and does not follow later moves or resizes of the control, unlike WebView2,
            // whose browser is a child window of the control.
            var created = core = new CoreWebView2(this, environment, new Rectangle(PointToScreen(Point.Empty), ClientSize));
            try { await created.Start(DefaultBackgroundColor); }
            catch { created.Close(); core = null; throw; }
            CoreWebView2 = created;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { core?.Close(); core = null; }
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2Environment
    {
        internal string Browser = "", UserDataFolder = "";
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            // A null folder gives the bare name "chromium", found through the PATH, where WebView2
            // instead uses the installed WebView2 runtime.
            return Task.FromResult(new CoreWebView2Environment { Browser = Path.Combine(browserExecutableFolder ?? "", "chromium"), UserDataFolder = Path.GetFullPath(userDataFolder) });
        }
    }

    /// <summary>
    /// Nothing in this stub reads these settings, so setting them changes nothing, unlike WebView2,
    /// which applies each of them to the browser.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs { public string Uri { get; } = uri; public bool Cancel { get; set; } }
    public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs { public string WebMessageAsJson { get; } = json; }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }

    public sealed class CoreWebView2
    {
        private const string Binding = "__webviewPost";
        // Listeners live on an EventTarget; __d delivers a host message.
        private const string Bridge = "(()=>{const c=window.chrome=window.chrome||{},t=new EventTarget();c.webview={postMessage:m=>window." + Binding + "(JSON.stringify(m)),"
            + "addEventListener:t.addEventListener.bind(t),removeEventListener:t.removeEventListener.bind(t),__d:d=>t.dispatchEvent(new MessageEvent('message',{data:d}))};})()";
        // Like JSON.stringify, leaves ' < > & and non-ASCII text unescaped.
        private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly Control owner;
        private readonly string portFile;
        private readonly Process process;
        private readonly ClientWebSocket socket = new();
        private readonly SemaphoreSlim sending = new(1, 1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> pending = new();
        private readonly ConcurrentDictionary<string, string> hosts = new();
        private string? session;
        private int lastId, closing;
        private volatile bool closed;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning disable CS0067 // Nothing raises these here.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067

        [DllImport("libc")] private static extern int kill(int pid, int signal);

        internal CoreWebView2(Control owner, CoreWebView2Environment environment, Rectangle r)
        {
            this.owner = owner;
            File.Delete(portFile = Path.Combine(environment.UserDataFolder, "DevToolsActivePort"));
            // setsid gives Chromium its own process group for Close. An about:blank app opens a
            // tabbed window instead, and --test-type hides the warning bar about --no-sandbox.
            process = Process.Start(new ProcessStartInfo("setsid", $"\"{environment.Browser}\" \"--user-data-dir={environment.UserDataFolder}\" --remote-debugging-port=0 --app=data:text/html, "
                + $"--window-position={r.X},{r.Y} --window-size={r.Width},{r.Height} --no-sandbox --test-type --disable-gpu --no-first-run --no-default-browser-check "
                + "--disable-background-networking --disable-component-update --disable-sync --disable-quic") { UseShellExecute = false })!;
        }

        internal async Task Start(Color background)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            string? target = null;
            // DevToolsActivePort holds the port and browser path; the page may come a bit later.
            while (target == null)
            {
                if (process.HasExited) throw new InvalidOperationException("Chromium exited while starting.");
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Chromium did not open DevTools within 30 seconds.");
                if (socket.State == WebSocketState.None)
                {
                    string[] port = [];
                    try { port = File.ReadAllLines(portFile); } catch (IOException) { }
                    if (port.Length >= 2)
                    {
                        await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port[0] + port[1]), CancellationToken.None);
                        _ = Task.Run(Read);
                    }
                }
                if (socket.State == WebSocketState.Open)
                    target = (string?)(await Call("Target.getTargets", null, false))["targetInfos"]!.AsArray().FirstOrDefault(t => (string?)t!["type"] == "page")?["targetId"];
                if (target == null) await Task.Delay(100);
            }
            session = (string?)(await Call("Target.attachToTarget", new() { ["targetId"] = target, ["flatten"] = true }, false))["sessionId"];
            // Binding calls need Runtime.enable, and the new-document script Page.enable.
            await Task.WhenAll(Call("Fetch.enable"), Call("Runtime.enable"), Call("Page.enable"), Call("Runtime.addBinding", new() { ["name"] = Binding }),
                Call("Page.addScriptToEvaluateOnNewDocument", new() { ["source"] = Bridge }),
                Call("Emulation.setDefaultBackgroundColorOverride", new() { ["color"] = new JsonObject { ["r"] = background.R, ["g"] = background.G, ["b"] = background.B, ["a"] = background.A / 255.0 } }));
        }

        /// <summary>
        /// The access kind is ignored here, so every mapped host is served as if allowed, unlike
        /// WebView2, which honours Deny and DenyCors.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            hosts[hostName.ToLowerInvariant()] = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);

        public void Navigate(string uri) => Post("Page.navigate", new() { ["url"] = uri });

        public void PostWebMessageAsJson(string webMessageAsJson) =>
            Post("Runtime.evaluate", new() { ["expression"] = "chrome.webview.__d(" + (JsonNode.Parse(webMessageAsJson)?.ToJsonString() ?? "null") + ")" });

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var result = await Call("Runtime.evaluate", new() { ["expression"] = javaScript, ["returnByValue"] = true, ["awaitPromise"] = true });
            return result["exceptionDetails"] == null && result["result"]?["value"] is JsonNode value ? value.ToJsonString(Plain) : "null";
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var result = await Call("Page.captureScreenshot", new() { ["format"] = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" });
            var image = Convert.FromBase64String((string)result["data"]!);
            await imageStream.WriteAsync(image, 0, image.Length);
        }

        private async Task<JsonNode> Call(string method, JsonObject? args = null, bool onPage = true)
        {
            int id = Interlocked.Increment(ref lastId);
            var reply = pending[id] = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (closed) reply.TrySetException(new ObjectDisposedException(nameof(CoreWebView2)));
            var message = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = args ?? new JsonObject() };
            if (onPage) message["sessionId"] = session;
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
            // Only one send may be outstanding, and it must not need the UI thread to finish.
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception error) { pending.TryRemove(id, out _); reply.TrySetException(error); }
            finally { sending.Release(); }
            return await reply.Task;
        }

        // Sends without waiting for the answer; a failure is dropped.
        private void Post(string method, JsonObject args, bool onPage = true) =>
            Call(method, args, onPage).ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);

        private async Task Read()
        {
            var buffer = new byte[65536];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (part.EndOfMessage) { Dispatch(JsonNode.Parse(message.ToArray())!); message.SetLength(0); }
                }
            }
            catch { }
            closed = true;
            foreach (var id in pending.Keys) if (pending.TryRemove(id, out var reply)) reply.TrySetException(new ObjectDisposedException(nameof(CoreWebView2)));
        }

        private void Dispatch(JsonNode message)
        {
            if (message["id"] is JsonNode id)
            {
                if (!pending.TryRemove((int)id, out var reply)) return;
                if (message["error"] is JsonNode error) reply.TrySetException(new InvalidOperationException((string?)error["message"]));
                else reply.TrySetResult(message["result"]!);
                return;
            }
            var p = message["params"]!;
            switch ((string?)message["method"])
            {
                case "Fetch.requestPaused":
                    string request = (string)p["requestId"]!, url = (string)p["request"]!["url"]!;
                    if ((string?)p["resourceType"] != "Document") { Answer(request, url); break; }
                    Raise(() =>
                    {
                        var args = new CoreWebView2NavigationStartingEventArgs(url);
                        try { NavigationStarting?.Invoke(this, args); }
                        finally { if (args.Cancel) Post("Fetch.failRequest", new() { ["requestId"] = request, ["errorReason"] = "Aborted" }); else Answer(request, url); }
                    });
                    break;
                case "Runtime.bindingCalled" when (string?)p["name"] == Binding:
                    var json = (string)p["payload"]!;
                    Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));
                    break;
            }
        }

        // The reader never waits for the UI thread; with the window gone, events are dropped.
        private void Raise(Action handler) { try { owner.BeginInvoke(handler); } catch { } }

        // Serves https://<mapped host>/<path> from its folder; anything else goes through.
        private void Answer(string request, string url)
        {
            try
            {
                var uri = new Uri(url);
                if (uri.Scheme != "https" || !hosts.TryGetValue(uri.Host, out var root)) { Post("Fetch.continueRequest", new() { ["requestId"] = request }); return; }
                var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
                bool found = file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file);
                var type = !found ? "text/plain" : Path.GetExtension(file).ToLowerInvariant() switch
                {
                    ".html" => "text/html; charset=utf-8", ".css" => "text/css", ".js" => "text/javascript", ".png" => "image/png",
                    ".svg" => "image/svg+xml", ".ttf" => "font/ttf", ".otf" => "font/otf", _ => "application/octet-stream",
                };
                Post("Fetch.fulfillRequest", new()
                {
                    ["requestId"] = request, ["responseCode"] = found ? 200 : 404, ["body"] = found ? Convert.ToBase64String(File.ReadAllBytes(file)) : "",
                    ["responseHeaders"] = new JsonArray(new JsonObject { ["name"] = "Content-Type", ["value"] = type }),
                });
            }
            catch { Post("Fetch.failRequest", new() { ["requestId"] = request, ["errorReason"] = "Failed" }); }
        }

        // Asks Chromium to quit, then ends its process group, so the user data folder is free.
        internal void Close()
        {
            if (Interlocked.Exchange(ref closing, 1) != 0) return;
            try
            {
                if (socket.State == WebSocketState.Open) Post("Browser.close", new(), false);
                process.WaitForExit(2000);
                try { kill(-process.Id, 9); } catch { if (!process.HasExited) process.Kill(); }
                process.WaitForExit(5000);
            }
            catch { }
            try { socket.Dispose(); } catch { }
        }
    }
}
