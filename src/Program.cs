using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace CyleNo.Tray;

/// <summary>
/// The start: the saved language before any text is read, one running app per user (a second
/// launch asks the first to show its window and exits), then the tray's message loop.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        var store = new LocalStore(null);
        // A loopback port written to the data folder: unlike a named Mutex or EventWaitHandle it
        // reaches another process under Mono as well as on Windows.
        var portFile = Path.Combine(store.Directory, "instance.port");
        if (SignalRunning(portFile))
        {
            return;
        }

        // TrayApplication's fields read Strings.T, so the language is set before it is built.
        Strings.UseSaved(store.Load().Locale);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        File.WriteAllText(portFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());

        // The consent and first pairing dialogs run inside the constructor: declining either has
        // already ended the app there, before any message loop would start.
        var app = new TrayApplication();
        if (!app.ExitRequested)
        {
            _ = ListenAsync(listener, () => app.ExitRequested, app.RequestShowWindow);
            Application.Run(app);
        }

        listener.Stop();
        File.Delete(portFile);
    }

    /// <summary>True when an app is already running and took the request to show its window.</summary>
    internal static bool SignalRunning(string portFile)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(portFile)));
            client.GetStream().WriteByte(1);
            return true;
        }
        catch (Exception exception) when (exception is IOException or SocketException or FormatException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Shows the window for each later launch until the app is quitting.</summary>
    internal static async Task ListenAsync(TcpListener listener, Func<bool> exitRequested, Action showWindow)
    {
        while (!exitRequested())
        {
            try
            {
                using var client = await listener.AcceptTcpClientAsync();
                if (!exitRequested()) showWindow();
            }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
        }
    }
}
