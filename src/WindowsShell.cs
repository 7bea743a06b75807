/*
 * The Windows side of an install: the per-user uninstall registration, the Desktop and Start menu
 * folders, and shortcuts made through the WScript.Shell COM object.
 */
using Microsoft.Win32;

namespace CelestialSetup;

public sealed class WindowsShell : IShell
{
    /// <summary>
    /// The key sits under HKEY_CURRENT_USER, so the registration is per user, and reading, writing
    /// and removing it all go through this one path.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + SetupCore.RegistryProduct;

    public string DesktopDir => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    // Mono answers "" for Programs, so the Windows location under the roaming profile stands in.
    public string StartMenuProgramsDir => Environment.GetFolderPath(Environment.SpecialFolder.Programs) is { Length: > 0 } programs ? programs
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");

    public string? RegisteredInstallDir()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        // Gives null when the key is absent or when InstallLocation is missing or not a string
        // value.
        return key?.GetValue("InstallLocation") as string;
    }

    public void RegisterUninstall(string installDir, string uninstallCommand, string icon, string build, long bytes)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", SetupCore.Product);
        key.SetValue("DisplayVersion", build);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("UninstallString", uninstallCommand);
        key.SetValue("DisplayIcon", icon);
        // EstimatedSize is a DWORD in kilobytes, so bytes are divided by 1024 and capped at
        // int.MaxValue; for example, 5,000,000 bytes is stored as 4882.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
    }

    /// <summary>
    /// Passing false means no exception is thrown when the key is already gone, so unregistering
    /// twice is harmless.
    /// </summary>
    public void UnregisterUninstall() => Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);

    /// <summary>
    /// Each call makes a new WScript.Shell object, whose CreateShortcut loads the shortcut at path
    /// if one exists or starts a blank one; nothing reaches disk until Save.
    /// </summary>
    private static dynamic Shortcut(string path) => ((dynamic)Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell")).CreateShortcut(path);

    public bool ShortcutMatches(string path, string executable, string arguments, string workingDirectory)
    {
        var link = Shortcut(path);
        // Target and working directory are compared as paths through Same, while the arguments
        // must match exactly, ordinal and case-sensitive.
        return Same((string)link.TargetPath, executable) && (string)link.Arguments == arguments && Same((string)link.WorkingDirectory, workingDirectory);
    }

    // A shortcut may carry an empty path, which Full refuses.
    private static bool Same(string a, string b) => a.Length > 0 && SetupCore.Same(a, b);

    public void CreateShortcut(string path, string executable, string arguments, string workingDirectory, string description, string icon)
    {
        // The Start menu subfolder may not exist yet on a first install, and Save needs the folder
        // to be there.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var link = Shortcut(path);
        link.TargetPath = executable;
        link.Arguments = arguments;
        link.WorkingDirectory = workingDirectory;
        link.Description = description;
        // ",0" picks the first icon inside the file.
        link.IconLocation = icon + ",0";
        link.Save();
    }
}
