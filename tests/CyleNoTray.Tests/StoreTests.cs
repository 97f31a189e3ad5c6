/*
 * Checks that LocalStore state and outbox survive into a new store on the same folder, and the
 * PairedBefore rule of TrayState. TempFolder creates a fresh, uniquely named directory under the
 * system temp path for every test class here.
 */
using Xunit;

namespace CyleNo.Tray.Tests;

public class StoreTests
{
    internal static string TempFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyleno-test-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void State_with_its_token_and_the_outbox_in_order_survive_a_new_store()
    {
        var folder = TempFolder();
        var store = new LocalStore(folder);
        // The token is saved protected and must read back as the same text through TokenVault
        // after a new store loads it.
        var state = new TrayState { ProtectedDeviceToken = TokenVault.Protect("secret"), Locale = "en", SessionId = Guid.NewGuid() };
        store.Save(state);
        var first = new OutboxEntry { ClientEventId = Guid.NewGuid(), Path = "/attendance/clock-in", BodyJson = "{}" };
        var second = new OutboxEntry { ClientEventId = Guid.NewGuid(), Path = "/attendance/clock-out", BodyJson = "{}" };
        store.Enqueue(first);
        store.Enqueue(second);

        var again = new LocalStore(folder);
        var loaded = again.Load();
        Assert.Equal("secret", TokenVault.Unprotect(loaded.ProtectedDeviceToken));
        Assert.Equal(state.SessionId, loaded.SessionId);
        // Outbox order is kept on disk.
        Assert.Equal(new[] { first.ClientEventId, second.ClientEventId }, again.ReadOutbox().Select(e => e.ClientEventId));

        // ReplaceOutbox rewrites the whole queue, which a third store on the same folder then
        // shows.
        again.ReplaceOutbox([second]);
        Assert.Equal(second.ClientEventId, Assert.Single(new LocalStore(folder).ReadOutbox()).ClientEventId);
    }

    [Fact]
    public void A_device_paired_before_keeps_that_after_its_token_is_revoked()
    {
        Assert.False(new TrayState().PairedBefore);
        // PairedBefore follows DeviceId, so a cleared token still counts as paired before.
        Assert.True(new TrayState { DeviceId = Guid.NewGuid(), ProtectedDeviceToken = null }.PairedBefore);
    }
}
