// The install, update, rollback, cancel, uninstall and automatic update jobs, through Setup's own
// download-folder payload and shell, then the rules they rest on.
using CelestialSetup;

namespace CelestialSetup.Tests;

/// <summary>
/// Each test builds its own Sandbox and disposes it at the end, so no state is shared between
/// tests.
/// </summary>
public class EngineTests
{
    [Fact]
    public void InstallIntoNewFolderWritesFilesReceiptShortcutsAndRegistration()
    {
        using var box = new Sandbox();
        var receipt = box.Install();
        Assert.Equal("launcher v1", File.ReadAllText(Path.Combine(box.Target, SetupCore.LauncherName)));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(box.Target, "data", "readme.txt")));
        Assert.Equal(File.ReadAllBytes(box.SetupExe), File.ReadAllBytes(Path.Combine(box.Target, SetupCore.UninstallName)));
        var stored = SetupCore.ReadReceipt(box.Target);
        Assert.Equal(["Celestial Launcher.exe", "config.json", "data/readme.txt"], stored.Files.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(box.Download, stored.SourceDir);
        // The five entries are the three installed entries (the launcher, config.json and
        // data/readme.txt) plus SHA256SUMS.txt and the Setup exe, which DownloadPayload appends to
        // the listed files.
        Assert.Equal(5, stored.DownloadFiles.Count);
        // The Desktop shortcut and the uninstall shortcut under Menu, both checked below, are two
        // of these three.
        Assert.Equal(3, stored.Shortcuts.Count);
        Assert.True(box.Shell.ShortcutMatches(box.Desktop, Path.Combine(box.Target, SetupCore.LauncherName), "", box.Target));
        Assert.True(File.Exists(Path.Combine(box.Menu, SetupCore.UninstallShortcutName)));
        Assert.Equal(box.Target, box.Shell.RegisteredInstallDir());
        Assert.Empty(receipt.PreservedShortcuts);
    }

    [Fact]
    public void UpdateKeepsEditedConfigAndForeignShortcut()
    {
        using var box = new Sandbox();
        box.Install();
        File.WriteAllText(Path.Combine(box.Target, "config.json"), "{\"channel\":\"beta\"}");
        // This puts a shortcut at the Desktop path that points somewhere else, so the update must
        // leave it alone and report it in PreservedShortcuts.
        box.Shell.CreateShortcut(box.Desktop, "/opt/other/app.exe", "", "/opt/other", "Other", "/opt/other/app.exe");
        box.MakeDownload("launcher v2");
        var receipt = box.Install("1.1.0.0");
        Assert.Equal("launcher v2", File.ReadAllText(Path.Combine(box.Target, SetupCore.LauncherName)));
        Assert.Equal("{\"channel\":\"beta\"}", File.ReadAllText(Path.Combine(box.Target, "config.json")));
        Assert.Equal([box.Desktop], receipt.PreservedShortcuts);
        Assert.True(box.Shell.ShortcutMatches(box.Desktop, "/opt/other/app.exe", "", "/opt/other"));
        Assert.Equal("1.1.0.0", SetupCore.ReadReceipt(box.Target).Build);
    }

    [Fact]
    public void DamagedFileRollsTheInstallBack()
    {
        using var box = new Sandbox();
        // The changed content no longer matches its hash in SHA256SUMS.txt, so the install fails
        // and everything it made, including the Start menu folder, the Desktop shortcut and the
        // registration, must be gone afterwards.
        File.WriteAllText(Path.Combine(box.Download, "data", "readme.txt"), "tampered");
        var error = Assert.Throws<InvalidDataException>(() => box.Install());
        Assert.Contains("damaged (data/readme.txt)", error.Message);
        Assert.False(Directory.Exists(box.Target));
        Assert.False(Directory.Exists(box.Menu));
        Assert.False(File.Exists(box.Desktop));
        Assert.Null(box.Shell.RegisteredInstallDir());
    }

    [Fact]
    public void CancelledInstallLeavesNothing()
    {
        using var box = new Sandbox();
        using var cancel = new CancellationTokenSource();
        // The progress callback cancels on its first call, so the install stops partway; ThrowsAny
        // also accepts TaskCanceledException and other subclasses.
        Assert.ThrowsAny<OperationCanceledException>(() => box.Install(progress: (_, _, _) => cancel.Cancel(), cancel: cancel.Token));
        Assert.False(Directory.Exists(box.Target));
        Assert.Null(box.Shell.RegisteredInstallDir());
    }

    [Fact]
    public void UninstallRemovesOwnedFilesKeepsEditedOnesAndCanRemoveTheDownload()
    {
        using var box = new Sandbox();
        box.Install();
        box.UppercaseReceiptHashes();
        File.WriteAllText(Path.Combine(box.Target, "data", "readme.txt"), "my notes");
        var receipt = SetupCore.ReadReceipt(box.Target);
        Assert.Equal(box.Download, SetupCore.DownloadTarget(receipt));
        // Passing true also removes the download folder, which DownloadTarget resolved from the
        // receipt to box.Download; the result is expected to be empty.
        Assert.Empty(SetupCore.Uninstall(box.Target, true, box.Shell, null));
        // Only readme.txt survives, because its content was edited after install, while the other
        // owned files are removed.
        Assert.Equal(["readme.txt"], Directory.GetFiles(box.Target, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        Assert.False(File.Exists(box.Desktop));
        Assert.False(Directory.Exists(box.Menu));
        Assert.Null(box.Shell.RegisteredInstallDir());
        Assert.False(Directory.Exists(box.Download));
    }

    [Fact]
    public void AutomaticUpdateInstallsAndVerifiesTheNewBuild()
    {
        using var box = new Sandbox();
        box.Install("0.9.0.0");
        box.UppercaseReceiptHashes();
        box.MakeDownload("launcher v2", "{\"channel\":\"next\"}");
        // The build in the receipt then becomes this assembly's version rather than 0.9.0.0.
        Assert.Equal(0, box.RunSetup("--update", box.Target, Path.Combine(box.Root, "marker")));
        Assert.Equal(typeof(SetupCore).Assembly.GetName().Version!.ToString(), SetupCore.ReadReceipt(box.Target).Build);
        Assert.Equal("launcher v2", File.ReadAllText(Path.Combine(box.Target, SetupCore.LauncherName)));
        // config.json is replaced here because it was not edited since install, unlike the edited
        // copy that the manual update keeps.
        Assert.Equal("{\"channel\":\"next\"}", File.ReadAllText(Path.Combine(box.Target, "config.json")));
        Assert.Equal(3, SetupCore.ReadReceipt(box.Target).Shortcuts.Count);
    }

    [Fact]
    public void ResolveTargetAnswers()
    {
        using var box = new Sandbox();
        using var payload = new DownloadPayload(box.SetupExe);
        // Gives null when the path is accepted and the problem text otherwise.
        string? Problem(string path) => SetupCore.ResolveTarget(path, payload, out _, out var problem) ? null : problem;
        // After trimming spaces and quotes, nothing is left.
        Assert.Equal("Pick a folder to install Celestial in.", Problem(" \"\" "));
        Assert.StartsWith("Choose a folder on a local drive", Problem("Games/Celestial"));
        Assert.Equal("Pick a folder, not a whole drive.", Problem(Path.GetPathRoot(box.Root)!));
        Assert.StartsWith("That is one of your main Windows folders", Problem(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        // A folder inside the download and a folder holding the download are both refused,
        // matching the containment check in both directions in DownloadPayload.Conflicts.
        Assert.StartsWith("That folder has your Setup file in it", Problem(Path.Combine(box.Download, "data")));
        Assert.StartsWith("That folder has your Setup file in it", Problem(box.Root));
        string games = Path.Combine(box.Root, "Games");
        Directory.CreateDirectory(games); File.WriteAllText(Path.Combine(games, "other.txt"), "");
        // A folder that already has other files resolves to a subfolder inside it, box.Target, and
        // once that subfolder has files of its own, the same choice is refused.
        Assert.True(SetupCore.ResolveTarget(games, payload, out var nested, out _));
        Assert.Equal(box.Target, nested);
        Directory.CreateDirectory(box.Target); File.WriteAllText(Path.Combine(box.Target, "other.txt"), "");
        Assert.StartsWith("That folder already has other files in it", Problem(games));
    }

    [Fact]
    public void ValidateManifestRefusesUnsafeEntries()
    {
        string hash = new('a', 64);
        // Each set breaks one rule: a path escaping upward, a duplicate that differs only by case,
        // a negative size, a short hash, the receipt or uninstaller name, a file under saves, and
        // the device name nul.
        foreach (var entries in new ManifestEntry[][]
        {
            [new("../escape.dll", hash, 1)], [new("a.dll", hash, 1), new("A.DLL", hash, 1)], [new("a.dll", hash, -1)],
            [new("a.dll", "abc", 1)], [new(SetupCore.ReceiptName, hash, 1)], [new(SetupCore.UninstallName, hash, 1)], [new("saves/slot1.dat", hash, 1)], [new("nul.txt", hash, 1)],
        })
            Assert.Throws<InvalidDataException>(() => SetupCore.ValidateManifest(entries));
        // A nested path with forward slashes, a 64-character hash and a positive size is accepted.
        SetupCore.ValidateManifest([new("bin/a.dll", hash, 1)]);
    }

    [Fact]
    public void PayloadProblemsAreRefused()
    {
        using var box = new Sandbox();
        string sums = Path.Combine(box.Download, SetupCore.SumsName);
        // Each step rewrites the sums file to trigger the next check: a listed file that is
        // absent, then a malformed line, then no sums file at all.
        File.AppendAllText(sums, new string('0', 64) + "  missing.dll\n");
        Assert.Contains("missing missing.dll", Assert.Throws<InvalidDataException>(() => new DownloadPayload(box.SetupExe)).Message);
        File.WriteAllText(sums, "not a checksum line\n");
        Assert.Contains("is damaged", Assert.Throws<InvalidDataException>(() => new DownloadPayload(box.SetupExe)).Message);
        File.Delete(sums);
        Assert.Contains("can't find", Assert.Throws<InvalidDataException>(() => new DownloadPayload(box.SetupExe)).Message);
    }
}
