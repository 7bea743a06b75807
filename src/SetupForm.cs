/*
 * Hosts the setup interface as a local web page inside a borderless window and carries out what
 * the page asks for. Embedded page files are copied into a per-run temporary folder and served
 * under a private host name. The page posts JSON messages whose "t" field picks a branch in
 * OnMessage, and replies go back through Send. Install and uninstall run on worker threads and
 * share the working flag and cancel token, so a close request during work only cancels it. Ready
 * completes once the page reports it has loaded, after which Eval and Snapshot can drive and
 * capture it.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CelestialSetup;

internal sealed class SetupForm : Form
{
    public const int LauncherWidth = 1392, LauncherHeight = 860;
    private readonly bool uninstallMode;
    private readonly IPayload payload;
    private readonly string build;
    private readonly IShell shell;
    private readonly string keepFile;
    private readonly string installDir;
    /// <summary>
    /// The background colour matches the form's BackColor.
    /// </summary>
    private readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(12, 13, 18) };
    /// <summary>
    /// The GUID makes the folder unique per run. It holds both the extracted page files and the
    /// WebView2 user data, and Cleanup removes it.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), SetupCore.SetupWorkPrefix + Guid.NewGuid().ToString("N"));
    private readonly TaskCompletionSource ready = new();
    internal Task Ready => ready.Task;
    /// <summary>
    /// These are filled in by the constructor only in uninstall mode. target is overwritten by
    /// StartInstall and later used by "finish" to launch the app.
    /// </summary>
    private InstallReceipt? receipt;
    private string? fatal, downloadFolder;
    private string target = "";
    private CancellationTokenSource? cancel;
    private bool working, installed;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint SendMessage(nint window, int message, int w, int l);

    public SetupForm(bool uninstall, IPayload? payload, string? problem, string build, IShell shell, string? installDir = null, string? keepFile = null)
    {
        uninstallMode = uninstall;
        this.payload = payload!;
        fatal = problem;
        this.build = build;
        this.shell = shell;
        this.keepFile = keepFile!;
        this.installDir = installDir ?? "";
        Text = uninstall ? "Uninstall Celestial" : SetupCore.SetupTitle;
        AutoScaleMode = AutoScaleMode.None;
        Size = new Size(LauncherWidth, LauncherHeight);
        MinimumSize = new Size(1060, 720);
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(12, 13, 18);
        // Fit the installer window to the screen it opens on.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Only shrinks the window, never grows it. For example, a 1280x800 working area turns
        // 1392x860 into 1280x800.
        if (Width > area.Width || Height > area.Height)
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
        using (var icon = typeof(SetupForm).Assembly.GetManifestResourceStream("Celestial.Setup.Icon")) if (icon != null) Icon = new Icon(icon);
        // Reading the receipt is skipped when a problem was already passed in. Any failure becomes
        // the fatal text sent to the page in "init".
        if (fatal == null && uninstall) try { receipt = SetupCore.ReadReceipt(this.installDir); downloadFolder = SetupCore.DownloadTarget(receipt); } catch (Exception error) { fatal = error.Message; }
        Controls.Add(web);
        Shown += async (_, _) =>
        {
            // Any failure while starting the page shows a message box and closes the window.
            try { await StartWeb(); }
            catch (Exception error) { MessageBox.Show(this, "Setup needs the Microsoft Edge WebView2 Runtime, which Celestial also uses. Install it from microsoft.com/edge/webview2, then run Setup again.\n\n" + error.Message, Text); Close(); }
        };
        // While work is running, closing is refused and the token is cancelled instead. The
        // running task then reports its own result and clears working.
        FormClosing += (_, e) => { if (working) { e.Cancel = true; cancel?.Cancel(); } };
        FormClosed += (_, _) => { Cleanup(); payload?.Dispose(); };
    }

    private static readonly string[] Assets = ["index.html", "inter.ttf"];
    private const string Host = "setup.celestial.invalid";

    private async Task StartWeb()
    {
        var ui = Path.Combine(work, "ui"); Directory.CreateDirectory(ui);
        foreach (var name in Assets)
        {
            using var source = typeof(SetupForm).Assembly.GetManifestResourceStream("setup-ui/" + name) ?? throw new InvalidDataException("Setup is missing its own interface files.");
            using var file = File.Create(Path.Combine(ui, name));
            source.CopyTo(file);
        }
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(work, "webview"));
        await web.EnsureCoreWebView2Async(environment);
        var core = web.CoreWebView2;
        // The chained assignment sets every listed browser feature to false.
        core.Settings.AreDevToolsEnabled = core.Settings.AreDefaultContextMenusEnabled = core.Settings.AreDefaultScriptDialogsEnabled = core.Settings.AreBrowserAcceleratorKeysEnabled = core.Settings.IsStatusBarEnabled = core.Settings.IsZoomControlEnabled = core.Settings.IsPasswordAutosaveEnabled = core.Settings.IsGeneralAutofillEnabled = false;
        core.SetVirtualHostNameToFolderMapping(Host, ui, CoreWebView2HostResourceAccessKind.Deny);
        // Only https navigations to the private host go ahead; every other URL is cancelled.
        core.NavigationStarting += (_, e) => e.Cancel = !e.Uri.StartsWith("https://" + Host + "/", StringComparison.Ordinal);
        // Marking the request handled without supplying a window means no popup opens.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.WebMessageReceived += (_, e) =>
        {
            // Malformed or non-object messages throw here and are dropped silently.
            try { OnMessage(JsonNode.Parse(e.WebMessageAsJson)!.AsObject()); }
            catch (Exception) { }
        };
        core.Navigate("https://" + Host + "/index.html");
    }

    private void Send(object message)
    {
        // Messages sent before the window handle exists or after disposal are discarded.
        if (!IsHandleCreated || IsDisposed) return;
        var json = JsonSerializer.Serialize(message);
        // Progress callbacks arrive on worker threads, so the post is queued to the UI thread.
        if (InvokeRequired) try { BeginInvoke(new Action(() => web.CoreWebView2?.PostWebMessageAsJson(json))); } catch { }
        else web.CoreWebView2?.PostWebMessageAsJson(json);
    }

    private void OnMessage(JsonObject m)
    {
        switch ((string?)m["t"])
        {
            case "ready":
                // The default path prefers the folder the shell reports as already registered and
                // falls back to SetupCore's default.
                Send(new { t = "init", mode = uninstallMode ? "uninstall" : "install", build, fatal, defaultPath = shell.RegisteredInstallDir() ?? SetupCore.DefaultTarget(), installDir, downloadFolder });
                ready.TrySetResult();
                break;
            case "drag": ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); break;
            case "min": WindowState = FormWindowState.Minimized; break;
            case "close": if (working) cancel?.Cancel(); else Close(); break;
            case "browse": Browse((string?)m["path"] ?? ""); break;
            case "check": Check((string?)m["path"] ?? ""); break;
            // When a flag is missing, the desktop shortcut defaults to off and Start menu
            // shortcuts default to on.
            case "install": StartInstall((string?)m["path"] ?? "", (bool?)m["desktop"] ?? false, (bool?)m["menu"] ?? true); break;
            case "cancel": cancel?.Cancel(); break;
            case "uninstall": StartUninstall((bool?)m["download"] ?? false); break;
            case "finish":
                // The app is launched only in install mode, after a successful install, when the
                // page passes launch = true. Failure to start it is ignored.
                if (!uninstallMode && installed && (bool?)m["launch"] == true)
                    try { Process.Start(new ProcessStartInfo(Path.Combine(target, SetupCore.LauncherName)) { UseShellExecute = true, WorkingDirectory = target }); } catch { }
                Close(); break;
        }
    }

    private void Browse(string current)
    {
        using var dialog = new FolderBrowserDialog { Description = "Choose where to install Celestial", UseDescriptionForTitle = true, ShowNewFolderButton = true };
        // Quotes are stripped and the typed path is walked upward until an existing folder is
        // found. For example, a missing "C:\Games\Celestial" opens the dialog at "C:\Games".
        try { var start = current.Trim().Trim('"'); while (start.Length > 0 && !Directory.Exists(start)) start = Path.GetDirectoryName(start) ?? ""; if (start.Length > 0) dialog.InitialDirectory = start; } catch { }
        if (dialog.ShowDialog(this) == DialogResult.OK) Send(new { t = "path", value = dialog.SelectedPath });
    }

    private void Check(string path)
    {
        var resolved = SetupCore.ResolveTarget(path, payload, out var normalized, out var why);
        string room = "";
        bool enough = true;
        // Space is measured only for a path that resolved. If the drive lookup throws, room stays
        // empty and enough stays true.
        if (resolved) try
        {
            var need = SetupCore.RequiredBytes(payload.Entries, payload.UninstallerBytes);
            var drive = new DriveInfo(Path.GetPathRoot(normalized)!);
            // Sizes are divided by 2^30. For example, a need of 5,368,709,120 bytes shows as "5.0
            // GB".
            room = $"Needs about {need / 1073741824.0:0.0} GB. You have {drive.AvailableFreeSpace / 1073741824.0:0.0} GB free on {drive.Name}";
            enough = drive.AvailableFreeSpace >= need;
        } catch { }
        Send(new { t = "check", path, ok = resolved, final = normalized, problem = why, space = room, enough });
    }

    private async void StartInstall(string path, bool desktop, bool menu)
    {
        // Busy input is ignored rather than relying only on the controls that were visible at click time.
        if (working) return;
        // ResolveTarget writes the normalized folder straight into the target field, which
        // "finish" relies on.
        if (payload == null || !SetupCore.ResolveTarget(path, payload, out target, out var why))
        {
            Send(new { t = "result", ok = false, title = "That folder won't work", text = "Go back and pick a different install folder." });
            return;
        }
        working = true; cancel = new CancellationTokenSource();
        var request = new InstallRequest { Payload = payload, Target = target, Build = build, DesktopShortcut = desktop, StartMenuShortcuts = menu };
        long lastReport = 0;
        try
        {
            var done = await Task.Run(() => SetupCore.Install(request, shell, (d, t, name) =>
            {
                // Report at most once every 60 ms, but always report completion.
                long now = Environment.TickCount64;
                // The lastReport check spaces calls at least 60 ms apart. A call where d equals t
                // always passes. For example, d = 30 and t = 120 reports 25%.
                if (now - lastReport < 60 && d < t) return;
                lastReport = now;
                Send(new { t = "progress", pct = t <= 0 ? 0 : d * 100.0 / t, file = name });
            }, cancel.Token));
            // installed is set only once Install returns without throwing, so "finish" cannot
            // launch after a failed or cancelled run.
            installed = true;
            Send(new { t = "progress", pct = 100.0, file = "" });
            // If any shortcut was preserved, that note replaces the desktop-icon hint.
            bool kept = done.PreservedShortcuts.Count != 0;
            Send(new { t = "result", ok = true, title = "You're all set", text = "Celestial is installed in " + target + "." + (kept ? " Existing shortcuts belonging to another app were kept. You can open Celestial below and uninstall it from Windows Settings." : desktop ? " Look for the Celestial icon on your desktop." : "") });
        }
        catch (OperationCanceledException) { Send(new { t = "result", ok = false, title = "Setup cancelled", text = "No problem. Nothing was installed. You can run Setup again whenever you like." }); }
        catch (Exception error) { Send(new { t = "result", ok = false, title = "Setup couldn't finish", text = error.Message + " Nothing was installed." }); }
        // This runs after both the success path and either catch, so another install or uninstall
        // can start.
        working = false;
    }

    private async void StartUninstall(bool deleteDownload)
    {
        if (working) return;
        // A non-null answer means something blocks removal, and the page is told without any work
        // starting.
        var blocked = SetupCore.RunningProblem(installDir, false);
        if (blocked != null)
        {
            Send(new { t = "blocked", message = blocked });
            return;
        }
        working = true; cancel = new CancellationTokenSource();
        Send(new { t = "running" });
        try
        {
            // Downloads are removed only when the page asked for it and a download folder was
            // found in the receipt. The step callback streams each stage name to the page.
            var left = await Task.Run(() => SetupCore.Uninstall(installDir, deleteDownload && downloadFolder != null, shell, step => Send(new { t = "removing", text = step + "…" }), keepFile));
            // An empty leftover list means success; otherwise the leftovers are listed for the
            // user.
            if (left.Count == 0) Send(new { t = "result", ok = true, title = "Celestial has been removed", text = "Celestial's installed files and shortcuts have been removed. Your game, saves, accounts and any changed or personal files are kept." });
            else Send(new { t = "result", ok = false, title = "Almost done", text = "A few things couldn't be removed. Close anything still using them, then run Uninstall again: " + string.Join("; ", left) });
        }
        catch (Exception error) { Send(new { t = "result", ok = false, title = "Nothing was removed", text = error.Message }); }
        working = false;
    }

    private void Cleanup()
    {
        // The WebView is disposed before its user data folder inside work is deleted.
        try { web.Dispose(); } catch { }
        try { if (Directory.Exists(work)) SetupCore.CleanTemporaryDirectory(work, SetupCore.SetupWorkPrefix); } catch { }
    }

    /// <summary>
    /// Both Eval and Snapshot need CoreWebView2 to exist, so they belong after Ready completes.
    /// </summary>
    internal async Task<string?> Eval(string script) => await web.CoreWebView2.ExecuteScriptAsync(script);

    internal async Task<byte[]> Snapshot()
    {
        using var stream = new MemoryStream();
        await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        return stream.ToArray();
    }
}
