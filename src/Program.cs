/*
 * Records a failed update as a small JSON note with a version, setup build, trimmed message and
 * UTC time. The note is encrypted with the Windows data protection API, using the Purpose string
 * as extra entropy. Write refuses paths that pass through links and replaces the file through a
 * temporary copy. Read reverses the encryption with the same entropy, so both sides must keep
 * Purpose unchanged.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Diagnostics;

namespace CelestialSetup;

public static class UpdateFailureMarker
{
    public const string FileName = "update-failed.json";
    public const string Purpose = "Celestial.Osmium.UpdateFailed.v1";
    public const int MaximumMessage = 300;

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public nint Data; }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob data, string description, ref Blob entropy, nint reserved, nint prompt, uint flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob data, nint description, ref Blob entropy, nint reserved, nint prompt, uint flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);

    public static string Write(string folder, Version fromVersion, string setupBuild, string message, DateTimeOffset utc)
    {
        // Checked before the folder is created and again for the file itself.
        RejectLinks(folder);
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, FileName);
        RejectLinks(file);
        var json = new JsonObject
        {
            ["schema"] = 1, ["fromVersion"] = new Version(fromVersion.Major, fromVersion.Minor, Math.Max(0, fromVersion.Build), Math.Max(0, fromVersion.Revision)).ToString(), ["setupBuild"] = setupBuild,
            ["message"] = message.Length > MaximumMessage ? message[..MaximumMessage] : message,
            ["utc"] = utc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
        };
        var protectedFile = Protect(Encoding.UTF8.GetBytes(json.ToJsonString()), Purpose, false);
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".new";
        // The bytes are written to a uniquely named sibling and then moved over the target. If the
        // move never happens, finally deletes the leftover temporary file.
        try { File.WriteAllBytes(temporary, protectedFile); File.Move(temporary, file, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return file;
    }

    private static void RejectLinks(string path)
    {
        // Walks from the full path up to the root. For C:\A\B\f it checks f, B, A and C:\.
        // Components that do not exist yet are skipped.
        for (string? part = Path.GetFullPath(path); part != null; part = Path.GetDirectoryName(part))
            if ((Directory.Exists(part) || File.Exists(part)) && (File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("A folder or file in this path is a link. Choose a regular folder.");
    }

    public static JsonObject Read(string file) => JsonNode.Parse(Protect(File.ReadAllBytes(file), Purpose, true))!.AsObject();

    private static byte[] Protect(byte[] data, string purpose, bool decrypt)
    {
        var entropy = Encoding.UTF8.GetBytes(purpose);
        // At least one byte is allocated, so empty data still gets a valid buffer.
        var input = new Blob { Size = data.Length, Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var extra = new Blob { Size = entropy.Length, Data = Marshal.AllocHGlobal(entropy.Length) };
        var output = default(Blob);
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length); Marshal.Copy(entropy, 0, extra.Data, entropy.Length);
            bool ok = decrypt ? CryptUnprotectData(ref input, nint.Zero, ref extra, nint.Zero, nint.Zero, 1, out output)
                              : CryptProtectData(ref input, null!, ref extra, nint.Zero, nint.Zero, 1, out output);
            if (!ok) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "The update result could not be recorded.");
            var result = new byte[output.Size]; Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally { Marshal.FreeHGlobal(input.Data); Marshal.FreeHGlobal(extra.Data); if (output.Data != nint.Zero) LocalFree(output.Data); }
    }
}

/*
 * Starts Setup in one of its three modes: the install window (no arguments), the uninstall window
 * (--uninstall [folder], run from a copy in the temp folder so the uninstaller can be removed),
 * or the windowless automatic update the launcher starts (--update <install folder> <marker
 * folder>), which leaves an UpdateFailureMarker when it fails. A second Setup exits quietly.
 */
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        string exe = SetupCore.Full(typeof(Program).Assembly.Location), build = typeof(Program).Assembly.GetName().Version!.ToString();
        bool uninstall = args.Length > 0 && args[0] == "--uninstall";
        string work = Path.GetDirectoryName(exe)!, folder = uninstall && args.Length > 1 ? args[1] : work;
        if (uninstall && !Path.GetFileName(work).StartsWith(SetupCore.UninstallWorkPrefix, StringComparison.Ordinal))
        {
            string copy = Path.Combine(Path.GetTempPath(), SetupCore.UninstallWorkPrefix + Guid.NewGuid().ToString("N"), SetupCore.UninstallName);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(exe, copy);
            Process.Start(new ProcessStartInfo(copy, "--uninstall \"" + folder + "\"") { UseShellExecute = false });
            return 0;
        }
        using var mutex = new Mutex(true, SetupCore.SetupMutexName, out bool first);
        if (!first) return 0;
        var shell = new WindowsShell();
        if (args.Length == 3 && args[0] == "--update") return Update(exe, args[1], args[2], build, shell);
        Application.EnableVisualStyles();
        if (uninstall)
        {
            Application.Run(new SetupForm(true, null, null, build, shell, folder, exe));
            SetupCore.CleanTemporaryDirectory(work, SetupCore.UninstallWorkPrefix);
            return 0;
        }
        IPayload? payload = null; string? problem = null;
        try { payload = new DownloadPayload(exe); } catch (Exception error) { problem = error.Message; }
        Application.Run(new SetupForm(false, payload, problem, build, shell));
        return 0;
    }

    private static int Update(string exe, string installDir, string markerFolder, string build, IShell shell)
    {
        try
        {
            using var payload = new DownloadPayload(exe);
            SetupCore.Install(new InstallRequest { Payload = payload, Target = installDir, Build = build, AutomaticUpdate = true }, shell, null, CancellationToken.None);
            return 0;
        }
        catch (Exception error)
        {
            Version from;
            try { from = Version.Parse(SetupCore.ReadReceipt(installDir).Build); } catch { from = new Version(0, 0, 0, 0); }
            UpdateFailureMarker.Write(markerFolder, from, build, error.Message, DateTimeOffset.UtcNow);
            return 1;
        }
    }
}
