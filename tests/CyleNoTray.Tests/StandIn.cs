/*
 * Runs the ApiServer stub as a child dotnet process on two free loopback ports, one for the API
 * and one for the portal, with its data in a fresh temp file. Tests reach the portal through
 * DevicesPage, Code and Act. Stop kills the process and Start relaunches it with the same
 * arguments, so the ports and the data file carry over a restart. Tray pairs through a portal code
 * and rebuilds its engine from disk on Restart. Test parallelization is off for the assembly, so
 * the shared HttpClient and the static Strings state serve one test at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyleNo.Tray.Tests;

/// <summary>The stand-in server (stubs/ApiServer, built into its out/ folder) on free loopback ports.</summary>
internal sealed class StandIn : IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly string[] _arguments;
    private Process? _process;

    public StandIn(params string[] options)
    {
        // Both ports are chosen before launch, so the URLs stay fixed across Stop and Start.
        var apiPort = FreePort();
        var portalPort = FreePort();
        ApiUrl = $"http://127.0.0.1:{apiPort}";
        PortalUrl = $"http://127.0.0.1:{portalPort}";
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "stubs/ApiServer/out/ApiServer.dll"))) folder = Path.GetDirectoryName(folder)!;
        _arguments = [Path.Combine(folder, "stubs/ApiServer/out/ApiServer.dll"), "--api-port", apiPort.ToString(), "--portal-port", portalPort.ToString(),
            "--data", Path.Combine(StoreTests.TempFolder(), "standin.json"), .. options];
        Start();
    }

    public string ApiUrl { get; }

    public string PortalUrl { get; }

    public void Start()
    {
        // This ProcessStartInfo takes one argument string, so each argument is quoted to keep
        // paths with spaces whole.
        _process = Process.Start(new ProcessStartInfo("dotnet", string.Join(" ", _arguments.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Polls the releases endpoint up to 100 times, 200 ms apart (about 20 seconds), until any
        // HTTP answer comes. Connection failures reach .Result wrapped in AggregateException, the
        // only exception caught.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                Http.GetAsync(ApiUrl + "/releases/latest").Result.Dispose();
                return;
            }
            catch (AggregateException)
            {
                Thread.Sleep(200);
            }
        }

        throw new InvalidOperationException("the stand-in did not start");
    }

    public void Stop()
    {
        _process?.Kill();
        // WaitForExit returns only once the process has ended, so a Start right after does not
        // overlap the old server.
        _process?.WaitForExit();
    }

    /// <summary>The portal's devices page, which issues a new code each time it is read.</summary>
    public string DevicesPage() => Http.GetStringAsync(PortalUrl + "/devices").Result;

    /// <summary>
    /// Returns the digits after the code element's opening tag, or an empty string if there is no
    /// match. Each call reads the page, so each gets a new code.
    /// </summary>
    public string Code() => Regex.Match(DevicesPage(), "id=\"code\">(\\d+)").Groups[1].Value;

    public void Act(string path) => Http.PostAsync(PortalUrl + path, null).Result.Dispose();

    public void Dispose() => Stop();

    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and released for the
        // server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>A store, client, state and engine joined as TrayApplication joins them, paired with a stand-in.</summary>
internal sealed class Tray
{
    /// <summary>
    /// Each Tray gets its own temp folder, so stores never share files.
    /// </summary>
    public LocalStore Store { get; } = new(StoreTests.TempFolder());
    public CyleNoClient Client { get; } = new();
    public TrayState State { get; private set; } = new();
    public SessionEngine Engine { get; private set; } = null!;
    public TimeSpan Idle { get; set; }

    public static async Task<Tray> PairedWith(StandIn server)
    {
        var tray = new Tray();
        var (outcome, result, _) = await tray.Client.PairAsync(server.ApiUrl, server.Code(), "fingerprint", "test", default);
        Assert.Equal(Outcome.Ok, outcome);
        tray.State.ServerUrl = server.ApiUrl;
        // Only the protected form of the token is saved; the client is configured with the plain
        // token directly.
        tray.State.ProtectedDeviceToken = TokenVault.Protect(result!.DeviceToken);
        tray.State.EmployeeId = result.EmployeeId;
        tray.State.DeviceId = result.DeviceId;
        tray.Store.Save(tray.State);
        tray.Client.Configure(server.ApiUrl, result.DeviceToken);
        // Restart loads what was just saved, so the engine starts from disk.
        await tray.Restart();
        return tray;
    }

    /// <summary>A new engine on the saved state, as a new start of the app makes.</summary>
    public async Task Restart()
    {
        State = Store.Load();
        Engine = new SessionEngine(Store, Client, State, () => Idle);
        // Server settings are loaded before the test uses the engine.
        await Engine.LoadSettingsAsync(default);
    }

    /// <summary>Sends a clock event as a replayed one, pressed at the given time.</summary>
    public Task<CallResult> Replay(string path, DateTimeOffset at) => Client.ReplayAsync(path,
        $"{{\"EmployeeId\":\"{State.EmployeeId}\",\"ClientEventId\":\"{Guid.NewGuid()}\",\"OccurredAt\":\"{at:O}\"}}", default);

    /// <summary>Runs the engine's loop until the condition holds.</summary>
    public async Task RunUntil(Func<bool> condition)
    {
        // The loop is cancelled after at most 30 seconds; the final assert fails if the condition
        // never held.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = Engine.RunAsync(stop.Token);
        while (!condition() && !stop.IsCancellationRequested) await Task.Delay(100);
        stop.Cancel();
        await run;
        Assert.True(condition());
    }
}
