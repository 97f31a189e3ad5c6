using System.Security.Cryptography;
using System.Text.Json;

namespace CyleNo.Tray;

/// <summary>A downloaded and verified update waiting in the staging directory.</summary>
public sealed record StagedUpdate(string Version, string Path, string Sha256, int FailedInstalls = 0);

/// <summary>
/// Checks the server's latest release, downloads and verifies it into the <see cref="UpdateStore"/>,
/// and hands the staged file to the installer once the tray is not busy with attendance.
/// </summary>
public sealed class UpdateService(UpdateStore store, IUpdateSource source, IUpdateInstaller installer, Version current, bool installable)
{
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>Installs that fail this many times leave the update for the download page.</summary>
    public const int MaxInstallAttempts = 3;

    public static UpdateService ForApp(LocalStore store, Func<string> serverUrl, bool installable) =>
        new(new UpdateStore(store.Directory), new HttpUpdateSource(serverUrl), new ShellUpdateInstaller(),
            typeof(UpdateService).Assembly.GetName().Version, installable);

    public UpdateStatus Status => store.Load() switch
    {
        null => UpdateStatus.None,
        { FailedInstalls: >= MaxInstallAttempts } => UpdateStatus.GaveUp,
        _ => UpdateStatus.Ready,
    };

    public string? StagedVersion => store.Load()?.Version;

    public async Task<UpdateCheck> CheckAsync(CancellationToken ct)
    {
        if (!installable) return UpdateCheck.NotSupported;
        if (await source.LatestJsonAsync(ct) is not { } json) return UpdateCheck.Unreachable;

        var latest = JsonSerializer.Deserialize<LatestRelease>(json, Web);
        if (latest is null || !Version.TryParse(latest.Version, out var version) || version <= current)
        {
            // A staged file no newer than this build was installed already or is stale.
            store.Clear();
            return UpdateCheck.UpToDate;
        }

        if (store.Load() is { } staged && staged.Version == latest.Version) return UpdateCheck.AlreadyStaged;

        store.Clear();
        var path = store.PathFor(latest.FileName);
        Directory.CreateDirectory(store.Directory);
        try
        {
            using (var file = File.Create(path))
            {
                await source.DownloadAsync(latest.Url, file, ct);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            store.Clear();
            return UpdateCheck.DownloadFailed;
        }

        var update = new StagedUpdate(latest.Version, path, latest.Sha256);
        if (!HashOf(path).Equals(latest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            store.Clear();
            return UpdateCheck.HashMismatch;
        }

        if (!installer.CanInstall(update))
        {
            store.Clear();
            return UpdateCheck.NotSupported;
        }

        store.Save(update);
        return UpdateCheck.Downloaded;
    }

    /// <summary>Launches the staged update unless attendance is in progress; true when it was launched.</summary>
    public bool TryInstall(bool busy)
    {
        // One read of the staged file: Ready is a staged update that has not yet used up its attempts.
        if (busy || store.Load() is not { FailedInstalls: < MaxInstallAttempts } staged) return false;
        try
        {
            installer.Launch(staged);
            return true;
        }
        catch (Exception)
        {
            store.Save(staged with { FailedInstalls = staged.FailedInstalls + 1 });
            return false;
        }
    }

    private static string HashOf(string path)
    {
        using var sha = SHA256.Create();
        using var file = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
    }

    private static readonly JsonSerializerOptions Web = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The server's latest.json.</summary>
    private sealed record LatestRelease(string Version, string FileName, string Url, string Sha256);
}

/// <summary>Opens the staged installer through the platform's shell.</summary>
public sealed class ShellUpdateInstaller : IUpdateInstaller
{
    public bool CanInstall(StagedUpdate update) => File.Exists(update.Path);

    public void Launch(StagedUpdate update) => Shell.Open(update.Path);
}
