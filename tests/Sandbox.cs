// A throwaway download folder, install folder, Desktop and Start menu for one test, with Setup's
// own payload and shell; the uninstall registration is cleared before and after.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CelestialSetup;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CelestialSetup.Tests;

public sealed class Sandbox : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "celestial-test-" + Guid.NewGuid().ToString("N"));
    public string Download => Path.Combine(Root, "download");
    public string Target => Path.Combine(Root, "Games", "Celestial");
    public string SetupExe => Path.Combine(Download, SetupCore.SetupName);
    public readonly WindowsShell Shell = new();

    public Sandbox()
    {
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "Desktop"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Shell.UnregisterUninstall();
        MakeDownload("launcher v1");
    }

    // Launcher files, their SHA256SUMS.txt and the built Setup exe, as a release ships them.
    public void MakeDownload(string launcher, string config = "{\"channel\":\"live\"}")
    {
        var files = new Dictionary<string, string> { [SetupCore.LauncherName] = launcher, ["config.json"] = config, ["data/readme.txt"] = "hello" };
        foreach (var file in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Download, file.Key))!); File.WriteAllText(Path.Combine(Download, file.Key), file.Value); }
        File.WriteAllLines(Path.Combine(Download, SetupCore.SumsName), files.Select(f => Sha(f.Value) + "  " + f.Key));
        File.Copy(typeof(SetupCore).Assembly.Location, SetupExe, true);
    }

    // The receipt's recorded hashes in uppercase hex, as a manifest may list them.
    public void UppercaseReceiptHashes()
    {
        string file = Path.Combine(Target, SetupCore.ReceiptName);
        File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "(?<=\"Sha256\": \")[0-9a-f]{64}", m => m.Value.ToUpperInvariant()));
    }

    public static string Sha(string text) => BitConverter.ToString(SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();

    public InstallReceipt Install(string build = "1.0.0.0", bool desktop = true, Action<long, long, string>? progress = null, CancellationToken cancel = default)
    {
        using var payload = new DownloadPayload(SetupExe);
        return SetupCore.Install(new InstallRequest { Payload = payload, Target = Target, Build = build, DesktopShortcut = desktop, StartMenuShortcuts = true }, Shell, progress, cancel);
    }

    public string Desktop => Path.Combine(Shell.DesktopDir, SetupCore.LauncherShortcutName);
    public string Menu => Path.Combine(Shell.StartMenuProgramsDir, "Celestial");

    // Runs the built Setup exe the way the launcher does, under Mono.
    public int RunSetup(params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo("mono", string.Join(" ", new[] { SetupExe }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        Shell.UnregisterUninstall();
        try { Directory.Delete(Root, true); } catch { }
    }
}
