/*
 * The few .NET 5+ members the setup files call that neither .NET Framework 4.8 nor the Polyfill
 * package provides, as C# 14 extension members.
 */
using System.Diagnostics;

namespace CelestialSetup;

internal static class FrameworkPolyfills
{
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    // The .NET Framework dialog has no title of its own and opens at SelectedPath.
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => true; set { } }
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }
}
