/*
 * The payload Setup installs from: the download folder that holds the running Setup exe. Its
 * SHA256SUMS.txt lists every launcher file as "<sha256>  <name>" (the sha256sum format); each
 * listed file but Setup itself is installed with its real size, and Setup copies itself into the
 * install folder as the uninstaller. A missing or garbled list or a missing file fails the open.
 */
using System.Text.RegularExpressions;

namespace CelestialSetup;

public sealed class DownloadPayload : IPayload
{
    private readonly string setupExe;

    public DownloadPayload(string setupExe)
    {
        this.setupExe = SetupCore.Full(setupExe);
        Location = Path.GetDirectoryName(this.setupExe)!;
        string sums = Path.Combine(Location, SetupCore.SumsName);
        if (!File.Exists(sums)) throw new InvalidDataException("Setup can't find " + SetupCore.SumsName + " beside it. Download Setup again.");
        var listed = new List<ManifestEntry>();
        foreach (var line in File.ReadAllLines(sums).Where(l => l.Trim().Length > 0))
        {
            var match = Regex.Match(line, "^([0-9a-fA-F]{64}) [ *](.+)$");
            if (!match.Success) throw new InvalidDataException(SetupCore.SumsName + " is damaged. Download Setup again.");
            string name = match.Groups[2].Value, path = SetupCore.Child(Location, name);
            if (!File.Exists(path)) throw new InvalidDataException("Setup is missing " + name + ". Download Setup again.");
            if (!SetupCore.Same(path, this.setupExe)) listed.Add(new ManifestEntry(name, match.Groups[1].Value.ToLowerInvariant(), new FileInfo(path).Length));
        }
        Entries = listed;
        DownloadFiles = [.. listed, SetupCore.DescribeFile(SetupCore.SumsName, sums), SetupCore.DescribeFile(Path.GetFileName(this.setupExe), this.setupExe)];
    }

    public IReadOnlyList<ManifestEntry> Entries { get; }
    public List<ManifestEntry> DownloadFiles { get; }
    public string Location { get; }
    public long UninstallerBytes => new FileInfo(setupExe).Length;
    public Stream Open(ManifestEntry entry) => File.OpenRead(SetupCore.Child(Location, entry.Name));
    public void WriteUninstaller(string path) => File.Copy(setupExe, path, true);

    public bool Conflicts(string candidate) => SetupCore.Same(candidate, Location) || SetupCore.Inside(Location, candidate) || SetupCore.Inside(candidate, Location);

    public void Dispose() { }
}
