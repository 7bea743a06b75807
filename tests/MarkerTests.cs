// A failed automatic update leaves an encrypted marker the launcher can read, and the marker's
// own rules: short versions padded, long messages cut, links refused, damage detected.
using System.Diagnostics;
using CelestialSetup;

namespace CelestialSetup.Tests;

public class MarkerTests
{
    [Fact]
    public void FailedAutomaticUpdateLeavesMarkerAndOldInstall()
    {
        using var box = new Sandbox();
        box.Install("0.9.0.0");
        box.MakeDownload("launcher v2");
        // MakeDownload has already listed the original config.json in SHA256SUMS.txt, so this
        // overwrite makes its hash disagree and the update must fail.
        File.WriteAllText(Path.Combine(box.Download, "config.json"), "tampered");
        string markers = Path.Combine(box.Root, "marker");
        // The built Setup exe runs under Mono with the update flag, the install folder and a
        // marker folder, and a failed update is expected to exit with 1.
        Assert.Equal(1, box.RunSetup("--update", box.Target, markers));
        string file = Path.Combine(markers, UpdateFailureMarker.FileName);
        // A JSON object would begin with '{', so this checks that the marker on disk is not stored
        // as plain JSON.
        Assert.NotEqual((byte)'{', File.ReadAllBytes(file)[0]);
        var marker = UpdateFailureMarker.Read(file);
        Assert.Equal("0.9.0.0", (string?)marker["fromVersion"]);
        Assert.Equal(typeof(SetupCore).Assembly.GetName().Version!.ToString(), (string?)marker["setupBuild"]);
        Assert.Contains("damaged (config.json)", (string?)marker["message"]);
        Assert.InRange(DateTime.Parse((string)marker["utc"]!).ToUniversalTime(), DateTime.UtcNow.AddMinutes(-2), DateTime.UtcNow);
        // The first install's launcher text and receipt build still stand, so the failed update
        // left the old install in place.
        Assert.Equal("launcher v1", File.ReadAllText(Path.Combine(box.Target, SetupCore.LauncherName)));
        Assert.Equal("0.9.0.0", SetupCore.ReadReceipt(box.Target).Build);
    }

    [Fact]
    public void MarkerCutsLongMessagesRefusesLinksAndDetectsDamage()
    {
        using var box = new Sandbox();
        string file = UpdateFailureMarker.Write(Path.Combine(box.Root, "ui"), new Version(1, 2, 3), "1.3.0.0", new string('x', 500), DateTimeOffset.UtcNow);
        Assert.Equal("1.2.3.0", (string?)UpdateFailureMarker.Read(file)["fromVersion"]);
        Assert.Equal(UpdateFailureMarker.MaximumMessage, ((string)UpdateFailureMarker.Read(file)["message"]!).Length);
        string link = Path.Combine(box.Root, "link");
        // ln -s makes a symbolic link to the ui folder, and writing through that link must throw
        // InvalidDataException.
        Process.Start("ln", $"-s \"{Path.Combine(box.Root, "ui")}\" \"{link}\"")!.WaitForExit();
        Assert.Throws<InvalidDataException>(() => UpdateFailureMarker.Write(link, new Version(1, 0, 0, 0), "1", "m", DateTimeOffset.UtcNow));
        var bytes = File.ReadAllBytes(file);
        // Flipping the lowest bit of the middle byte must make Read throw Win32Exception instead
        // of returning a marker.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.Throws<System.ComponentModel.Win32Exception>(() => UpdateFailureMarker.Read(file));
    }
}
