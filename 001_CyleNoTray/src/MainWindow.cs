using System.Windows.Forms;

namespace CyleNo.Tray;

public sealed class MainWindow : Form
{
    public MainWindow(Func<SessionEngine> engine, CyleNoClient client, Func<Guid?> employeeId, Func<CancellationToken> shutdown,
        Action<string> openWeb, Func<bool> isRegisteredForStartup, Action<bool> setStartup, Action<string> chooseLocale,
        Func<Task<bool>> pair, Func<string> pairMenuKey)
    {
    }

    public string Geometry() => $"window shown: {Width}x{Height}";

    public Task RefreshAsync() => Task.CompletedTask;
}
