/*
 * Stand-in for the Windows Script Host shell object (ProgID "WScript.Shell"), which this machine
 * lacks; compiled into Setup only when not building on Windows. CreateShortcut loads the shortcut
 * at a path if there is one, and Save writes it back as a small "Key=value" text file.
 */
using System.Runtime.InteropServices;

namespace CelestialSetup.Stubs;

[ComVisible(true), ProgId("WScript.Shell")]
public sealed class WScriptShell
{
    public WshShortcut CreateShortcut(string path) => new(path);
}

public sealed class WshShortcut
{
    private readonly string path;

    internal WshShortcut(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadAllLines(path))
        {
            int split = line.IndexOf('=');
            if (split < 0) continue;
            string value = line[(split + 1)..];
            switch (line[..split])
            {
                case nameof(TargetPath): TargetPath = value; break;
                case nameof(Arguments): Arguments = value; break;
                case nameof(WorkingDirectory): WorkingDirectory = value; break;
                case nameof(Description): Description = value; break;
                case nameof(IconLocation): IconLocation = value; break;
            }
        }
    }

    public string TargetPath { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string Description { get; set; } = "";
    public string IconLocation { get; set; } = "";

    public void Save() => File.WriteAllLines(path, [
        "[Shortcut]", nameof(TargetPath) + "=" + TargetPath, nameof(Arguments) + "=" + Arguments,
        nameof(WorkingDirectory) + "=" + WorkingDirectory, nameof(Description) + "=" + Description, nameof(IconLocation) + "=" + IconLocation]);
}
