/*
 * Covers three pieces outside the engine: the web portal address derived from the API address,
 * following the account's language until one is picked in the tray, and the signal a second launch
 * sends to the running app over a loopback port written to a file.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CyleNo.Tray.Tests;

public class TrayTests
{
    [Fact]
    public void The_web_address_is_the_portal_of_the_server_address()
    {
        // The leading api host label is dropped, a trailing slash goes, and the path is appended;
        // a loopback API port maps to a different portal port.
        Assert.Equal("https://punchclock.example/devices", WebUrl.From("https://api.punchclock.example", "/devices"));
        Assert.Equal("https://example.com:8443", WebUrl.From("https://api.example.com:8443/"));
        Assert.Equal("http://127.0.0.1:3000/team", WebUrl.From("http://127.0.0.1:5249", "/team"));
    }

    [Fact]
    public void A_language_chosen_here_is_kept_and_the_accounts_is_followed_until_then()
    {
        var store = new LocalStore(StoreTests.TempFolder());
        var state = new TrayState();
        Strings.Use("ko");

        // Adopt returns false for ja, which is not switched to, and true for en. Adopting does not
        // mark the locale as chosen here.
        Assert.False(Strings.Adopt("ja", state, store));
        Assert.True(Strings.Adopt("en", state, store));
        Assert.False(state.LocaleChosenHere);

        // Choose returns true only when it changes the language: en is already current, ja is not
        // taken, ko is. Once a language is chosen here, a later Adopt is ignored.
        Assert.False(Strings.Choose("en", state, store));
        Assert.False(Strings.Choose("ja", state, store));
        Assert.True(Strings.Choose("ko", state, store));
        Assert.Equal("ko", store.Load().Locale);
        Assert.True(store.Load().LocaleChosenHere);
        Assert.False(Strings.Adopt("en", state, store));
        Assert.Equal("ko", Strings.Locale);
    }

    [Fact]
    public async Task A_second_launch_reaches_the_running_app()
    {
        var portFile = Path.Combine(StoreTests.TempFolder(), "instance.port");
        // With no port file, no running app is found.
        Assert.False(Program.SignalRunning(portFile));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        File.WriteAllText(portFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        var shown = 0;
        // Given a stop check that never asks to stop and a callback that counts show requests; the
        // test expects the task to finish once the listener is stopped.
        var listening = Program.ListenAsync(listener, () => false, () => shown++);

        Assert.True(Program.SignalRunning(portFile));
        // Waits up to five seconds for the show callback.
        for (var i = 0; i < 50 && shown == 0; i++) await Task.Delay(100);
        Assert.Equal(1, shown);
        listener.Stop();
        await listening;
    }
}
