using System.Diagnostics;

namespace CyleNo.Tray;

/// <summary>
/// Opens an address or a file with the desktop's default program: shell execute on Windows;
/// elsewhere xdg-open, which Mono's shell execute does not fall back to for an address.
/// </summary>
public static class Shell
{
    public static void Open(string target) => Process.Start(OperatingSystem.IsWindows()
        ? new ProcessStartInfo(target) { UseShellExecute = true }
        : new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false })?.Dispose();
}
