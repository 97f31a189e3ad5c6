/*
 * Checks UpdateService against the release the StandIn server offers. A check downloads a newer
 * release into an UpdateStore, verifies its hash and stages it, and installing goes through an
 * IUpdateInstaller. The Installer double accepts only files on disk and can be made to throw.
 * Service builds a service that reads the server address through a function and counts the build
 * as installable.
 */
using Xunit;

namespace CyleNo.Tray.Tests;

public class UpdateTests
{
    private sealed class Installer(bool fails = false) : IUpdateInstaller
    {
        public List<StagedUpdate> Launched { get; } = [];

        /// <summary>
        /// Installable only while the staged file is still on disk.
        /// </summary>
        public bool CanInstall(StagedUpdate update) => File.Exists(update.Path);

        public void Launch(StagedUpdate update)
        {
            if (fails) throw new IOException("installer would not start");
            Launched.Add(update);
        }
    }

    private static string ReleaseFile()
    {
        // A small file with a version in its name; only its bytes are compared after download.
        var path = Path.Combine(StoreTests.TempFolder(), "CyleNoTray-9.0.0.exe");
        File.WriteAllBytes(path, [1, 2, 3, 4, 5]);
        return path;
    }

    private static UpdateService Service(StandIn server, UpdateStore store, IUpdateInstaller installer, string current = "1.0.0") =>
        new(store, new HttpUpdateSource(() => server.ApiUrl), installer, new Version(current), installable: true);

    [Fact]
    public async Task A_newer_release_is_downloaded_verified_and_staged_once()
    {
        var release = ReleaseFile();
        using var server = new StandIn("--release-version", "9.0.0", "--release-file", release);
        var store = new UpdateStore(StoreTests.TempFolder());
        var service = Service(server, store, new Installer());

        Assert.Equal(UpdateCheck.Downloaded, await service.CheckAsync(default));
        Assert.Equal(UpdateStatus.Ready, service.Status);
        Assert.Equal("9.0.0", service.StagedVersion);
        Assert.Equal(File.ReadAllBytes(release), File.ReadAllBytes(store.Load()!.Path));
        // A second check of the same release reports AlreadyStaged instead of downloading again.
        Assert.Equal(UpdateCheck.AlreadyStaged, await service.CheckAsync(default));

        // Once this build is that version, the staged file is not wanted any more.
        Assert.Equal(UpdateCheck.UpToDate, await Service(server, store, new Installer(), "9.0.0").CheckAsync(default));
        Assert.Equal(UpdateStatus.None, service.Status);
    }

    [Fact]
    public async Task A_release_whose_hash_does_not_match_is_not_staged()
    {
        // The wrong-hash option makes the advertised hash differ from the file, so nothing is
        // staged.
        using var server = new StandIn("--release-version", "9.0.0", "--release-file", ReleaseFile(), "--release-wrong-hash");
        var service = Service(server, new UpdateStore(StoreTests.TempFolder()), new Installer());

        Assert.Equal(UpdateCheck.HashMismatch, await service.CheckAsync(default));
        Assert.Equal(UpdateStatus.None, service.Status);
    }

    [Fact]
    public async Task Installs_only_when_not_busy_and_gives_up_after_repeated_failures()
    {
        using var server = new StandIn("--release-version", "9.0.0", "--release-file", ReleaseFile());
        var installer = new Installer();
        var service = Service(server, new UpdateStore(StoreTests.TempFolder()), installer);
        await service.CheckAsync(default);
        // busy: true holds the install back and launches nothing.
        Assert.False(service.TryInstall(busy: true));
        Assert.Empty(installer.Launched);
        Assert.True(service.TryInstall(busy: false));
        Assert.Equal("9.0.0", Assert.Single(installer.Launched).Version);

        var failing = Service(server, new UpdateStore(StoreTests.TempFolder()), new Installer(fails: true));
        await failing.CheckAsync(default);
        // Each attempt throws in Launch and returns false; after MaxInstallAttempts attempts, the
        // status is GaveUp.
        for (var i = 0; i < UpdateService.MaxInstallAttempts; i++) Assert.False(failing.TryInstall(busy: false));
        Assert.Equal(UpdateStatus.GaveUp, failing.Status);
    }
}
