/*
 * The shapes the setup engine works with: one manifest entry, an install request, the JSON receipt
 * an install leaves behind, and the two seams it runs through, the payload it copies from and the
 * shell that makes shortcuts and the uninstall registration.
 */
namespace CelestialSetup;

public sealed record ManifestEntry(string Name, string Sha256, long Bytes);

public sealed class InstallRequest
{
    public required IPayload Payload { get; init; }
    public required string Target { get; init; }
    public required string Build { get; init; }
    public bool DesktopShortcut { get; init; }
    public bool StartMenuShortcuts { get; init; }
    public bool AutomaticUpdate { get; init; }
}

public sealed class InstallReceipt
{
    public string Product { get; init; } = "";
    public string Build { get; init; } = "";
    public string InstallDir { get; init; } = "";
    public string? SourceDir { get; init; }
    public List<ManifestEntry> DownloadFiles { get; init; } = [];
    public string InstalledUtc { get; init; } = "";
    public List<ManifestEntry> Files { get; init; } = [];
    public ManifestEntry? Uninstaller { get; init; }
    public List<string> Shortcuts { get; init; } = [];
    public Dictionary<string, string> ShortcutHashes { get; init; } = [];
    public List<string> PreservedShortcuts { get; init; } = [];
    public bool ConnectionPreserved { get; init; }
}

public interface IPayload : IDisposable
{
    IReadOnlyList<ManifestEntry> Entries { get; }
    long UninstallerBytes { get; }
    string Location { get; }
    List<ManifestEntry> DownloadFiles { get; }
    Stream Open(ManifestEntry entry);
    void WriteUninstaller(string path);
    bool Conflicts(string candidate);
}

public interface IShell
{
    string? RegisteredInstallDir();
    bool ShortcutMatches(string path, string executable, string arguments, string workingDirectory);
    void CreateShortcut(string path, string executable, string arguments, string workingDirectory, string description, string icon);
    string StartMenuProgramsDir { get; }
    string DesktopDir { get; }
    void RegisterUninstall(string installDir, string uninstallCommand, string icon, string build, long bytes);
    void UnregisterUninstall();
}
