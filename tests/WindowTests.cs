// The setup window's jobs, each through the real SetupForm under Xvfb with Setup's own payload
// and shell, driven through the page as a user's clicks would.
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using CelestialSetup;

namespace CelestialSetup.Tests;

public class WindowTests
{
    /// <summary>
    /// Wraps one SetupForm shown on the shared UI thread; the constructor waits for the page, and
    /// the helpers run page script through Eval on the form's thread while the test thread blocks
    /// for the answer.
    /// </summary>
    private sealed class Window : IDisposable
    {
        // One UI thread serves every window, as in a program's life.
        private static readonly Control Ui = StartUi();
        public readonly SetupForm Form;
        private readonly TaskCompletionSource<bool> closed = new();

        /// <summary>
        /// Creates a Control's handle on a background STA thread so Invoke can marshal onto it, and
        /// Application.Run keeps that thread's message loop going; the caller blocks until the
        /// control exists.
        /// </summary>
        private static Control StartUi()
        {
            var made = new TaskCompletionSource<Control>();
            var thread = new Thread(() => { var control = new Control(); control.CreateControl(); made.SetResult(control); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return made.Task.Result;
        }

        public Window(Func<SetupForm> make)
        {
            // The factory runs on the UI thread so the form belongs to it, and the close hook is
            // attached before Show.
            Form = (SetupForm)Ui.Invoke(new Func<SetupForm>(() => { var form = make(); form.FormClosed += (_, _) => closed.TrySetResult(true); form.Show(); return form; }));
            Assert.True(Form.Ready.Wait(TimeSpan.FromSeconds(60)), "The page did not load.");
        }

        /// <summary>
        /// The test thread blocks on Result while the task runs on the UI thread, which keeps
        /// pumping because it is a separate thread.
        /// </summary>
        public T OnUi<T>(Func<Task<T>> action) => ((Task<T>)Form.Invoke(action)).Result;
        public string? Js(string script) => OnUi(() => Form.Eval(script));
        /// <summary>
        /// All ids go into one script, so Click("install", "cancel") presses both in order within a
        /// single evaluation.
        /// </summary>
        public void Click(params string[] ids) => Js(string.Concat(ids.Select(id => $"document.getElementById('{id}').click();")));
        /// <summary>
        /// Eval hands the value back as JSON text, so the quoted string is decoded here.
        /// </summary>
        public string? Text(string id) => JsonSerializer.Deserialize<string>(Js($"document.getElementById('{id}').textContent")!);

        public void Until(string condition)
        {
            // Polls every 100 ms until the script yields the text true, and throws with the
            // condition once 60 seconds pass.
            for (var end = DateTime.UtcNow.AddSeconds(60); Js(condition) != "true"; Thread.Sleep(100))
                if (DateTime.UtcNow > end) throw new TimeoutException(condition);
        }

        public bool Closed() => closed.Task.Wait(TimeSpan.FromSeconds(30));

        public void Dispose()
        {
            // If the form is disposed between the check and Invoke, the exception is ignored and
            // the wait below still runs.
            try { if (!Form.IsDisposed) Form.Invoke(new Action(Form.Close)); } catch (ObjectDisposedException) { }
            Closed();
        }
    }

    private static Window Install(Sandbox box) => new(() => new SetupForm(false, new DownloadPayload(box.SetupExe), null, "1.0.0.0", box.Shell));
    private static Window Uninstall(Sandbox box) => new(() => new SetupForm(true, null, null, "1.0.0.0", box.Shell, box.Target));

    private static void ChooseFolder(Window window, string folder)
    {
        // Serializing the folder gives a quoted, escaped script string, and the input event lets
        // the page react to a value set from script.
        window.Js($"const p = document.getElementById('path'); p.value = {JsonSerializer.Serialize(folder)}; p.dispatchEvent(new Event('input'))");
        window.Until("!document.getElementById('install').disabled");
    }

    [Fact]
    public void InstallFromTheWindow()
    {
        using var box = new Sandbox();
        string games = Path.Combine(box.Root, "Games");
        // Games already holds a file, and the final path shown is expected to contain Target,
        // Games/Celestial, not Games itself.
        Directory.CreateDirectory(games);
        File.WriteAllText(Path.Combine(games, "other.txt"), "");
        using var window = Install(box);
        ChooseFolder(window, games);
        Assert.Contains(box.Target, window.Text("final"));
        window.Click("desktop", "install");
        window.Until("document.getElementById('result-title').textContent == \"You're all set\"");
        Assert.Equal("launcher v1", File.ReadAllText(Path.Combine(box.Target, SetupCore.LauncherName)));
        Assert.True(File.Exists(box.Desktop));
        Assert.Equal(box.Target, box.Shell.RegisteredInstallDir());
        window.Js("document.getElementById('launch').checked = false");
        window.Click("finish");
        Assert.True(window.Closed());
    }

    [Fact]
    public void CancelDuringInstallLeavesNothing()
    {
        using var box = new Sandbox();
        // A large file keeps the copy running when Cancel arrives.
        string big = new('x', 32 << 20);
        File.WriteAllText(Path.Combine(box.Download, "big.bin"), big);
        // A matching sums line keeps the big file valid, so only the cancel can stop the install.
        File.AppendAllText(Path.Combine(box.Download, SetupCore.SumsName), Sandbox.Sha(big) + "  big.bin\n");
        using var window = Install(box);
        ChooseFolder(window, box.Target);
        window.Click("install", "cancel");
        window.Until("document.getElementById('result-title').textContent == 'Setup cancelled'");
        Assert.False(Directory.Exists(box.Target));
        Assert.Null(box.Shell.RegisteredInstallDir());
    }

    [Fact]
    public void UninstallFromTheWindowRemovesInstallAndDownload()
    {
        using var box = new Sandbox();
        box.Install();
        using var window = Uninstall(box);
        Assert.Equal(box.Target, window.Text("install-dir"));
        window.Click("download", "uninstall");
        window.Until("document.getElementById('result-title').textContent == 'Celestial has been removed'");
        Assert.False(Directory.Exists(box.Target));
        // With the download box ticked, uninstall also removes the download folder that holds
        // Setup itself.
        Assert.False(Directory.Exists(box.Download));
        Assert.Null(box.Shell.RegisteredInstallDir());
    }

    [Fact]
    public void UninstallIsBlockedWhileSomethingRunsFromTheFolder()
    {
        using var box = new Sandbox();
        box.Install();
        string program = Path.Combine(box.Target, "sleep");
        // A copy of sleep running for 60 seconds from the install folder must block uninstall; the
        // finally kills it after the window is disposed.
        File.Copy("/bin/sleep", program);
        using var running = Process.Start(program, "60")!;
        try
        {
            using var window = Uninstall(box);
            window.Click("uninstall");
            window.Until("document.getElementById('blocked').textContent.includes('still running')");
            Assert.True(File.Exists(Path.Combine(box.Target, SetupCore.LauncherName)));
        }
        finally { running.Kill(); }
    }

    [Fact]
    public void FatalProblemIsShownAndCloseEndsTheWindow()
    {
        using var box = new Sandbox();
        using var window = new Window(() => new SetupForm(false, null, "Setup can't find SHA256SUMS.txt beside it.", "1.0.0.0", box.Shell));
        window.Until("!document.getElementById('view-fatal').hidden");
        Assert.Equal("Setup can't find SHA256SUMS.txt beside it.", window.Text("fatal-text"));
        // Samples 400 pixels at (i*37 mod width, i*53 mod height), so i = 1 gives (37, 53); more
        // than three distinct colours means the page was drawn.
        using (var image = new Bitmap(new MemoryStream(window.OnUi(window.Form.Snapshot))))
            Assert.True(Enumerable.Range(0, 400).Select(i => image.GetPixel(i * 37 % image.Width, i * 53 % image.Height)).Distinct().Count() > 3, "The page was not rendered.");
        window.Click("fatal-close");
        Assert.True(window.Closed());
    }
}
