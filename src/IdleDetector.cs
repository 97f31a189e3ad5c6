/*
 * Returns the time since the last keyboard or mouse input by calling native libraries through
 * P/Invoke: user32 on Windows, and libX11 with libXss everywhere else. A missing library or entry
 * point, a display that cannot be opened, or a query that reports failure each yield zero, so
 * callers see recent activity rather than an error. The X display connection is opened lazily and
 * kept in a static field for later calls.
 */
using System.Runtime.InteropServices;

namespace CyleNo.Tray;

/// <summary>
/// How long since the last keyboard or mouse input: GetLastInputInfo on Windows, the X server's
/// screen-saver idle time (libXss) elsewhere. Zero when neither can be read.
/// </summary>
public static class IdleDetector
{
    public static TimeSpan SinceLastInput()
    {
        try
        {
            return OperatingSystem.IsWindows() ? FromWindows() : FromX11();
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return TimeSpan.Zero;
        }
    }

    private static TimeSpan FromWindows()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both tick counts are 32-bit milliseconds that wrap about every 49.7 days; the unchecked
        // unsigned subtraction still gives the right gap across a wrap, so a current count of 5
        // and a last input of 4294967290 give 11 ms.
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time))
            : TimeSpan.Zero;
    }

    private static IntPtr _display;

    private static TimeSpan FromX11()
    {
        // A failed open leaves the field at zero, so the next call tries again.
        if (_display == IntPtr.Zero) _display = XOpenDisplay(null);
        if (_display == IntPtr.Zero) return TimeSpan.Zero;
        var info = new XScreenSaverInfo();
        return XScreenSaverQueryInfo(_display, XDefaultRootWindow(_display), ref info) != 0
            ? TimeSpan.FromMilliseconds(info.Idle.ToUInt64())
            : TimeSpan.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    /// <summary>
    /// Field order and widths follow libXss's XScreenSaverInfo, with its C unsigned long fields
    /// mapped to UIntPtr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XScreenSaverInfo
    {
        public IntPtr Window;
        public int State;
        public int Kind;
        public UIntPtr TilOrSince;
        public UIntPtr Idle;
        public UIntPtr EventMask;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string? name);

    [DllImport("libX11.so.6")]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);

    [DllImport("libXss.so.1")]
    private static extern int XScreenSaverQueryInfo(IntPtr display, IntPtr drawable, ref XScreenSaverInfo info);
}
