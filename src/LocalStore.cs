using System.Text.Json;

namespace CyleNo.Tray;

/// <summary>
/// The per-user data folder: the state file (which holds the device token, so it is kept
/// owner-only), the outbox of events waiting to be sent, and the log.
/// </summary>
public sealed class LocalStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object _gate = new();

    /// <param name="directory">The data folder; null for this user's default one.</param>
    public LocalStore(string? directory)
    {
        Directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyleNo", "Tray");
        System.IO.Directory.CreateDirectory(Directory);
    }

    public string Directory { get; }

    public string LogPath => Path.Combine(Directory, "tray.log");

    private string StatePath => Path.Combine(Directory, "state.json");

    private string OutboxPath => Path.Combine(Directory, "outbox.json");

    /// <summary>A missing or unreadable state file reads as a first run.</summary>
    public TrayState Load()
    {
        lock (_gate)
        {
            try
            {
                return File.Exists(StatePath)
                    ? JsonSerializer.Deserialize<TrayState>(File.ReadAllText(StatePath)) ?? new TrayState()
                    : new TrayState();
            }
            catch (Exception exception)
            {
                Log("state unreadable, starting fresh: " + exception.Message);
                return new TrayState();
            }
        }
    }

    public void Save(TrayState state)
    {
        lock (_gate)
        {
            Write(StatePath, JsonSerializer.Serialize(state, Json), ownerOnly: true);
        }
    }

    /// <summary>The waiting events, oldest first.</summary>
    public List<OutboxEntry> ReadOutbox()
    {
        lock (_gate)
        {
            try
            {
                return File.Exists(OutboxPath)
                    ? JsonSerializer.Deserialize<List<OutboxEntry>>(File.ReadAllText(OutboxPath)) ?? []
                    : [];
            }
            catch (Exception exception)
            {
                Log("outbox unreadable: " + exception.Message);
                return [];
            }
        }
    }

    public void Enqueue(OutboxEntry entry)
    {
        lock (_gate)
        {
            var entries = ReadOutbox();
            entries.Add(entry);
            ReplaceOutbox(entries);
        }
    }

    public void ReplaceOutbox(IEnumerable<OutboxEntry> entries)
    {
        lock (_gate)
        {
            Write(OutboxPath, JsonSerializer.Serialize(entries, Json), ownerOnly: false);
        }
    }

    public void Log(string message)
    {
        lock (_gate)
        {
            try
            {
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // A log line that cannot be written is not worth stopping the app for.
            }
        }
    }

    /// <summary>Through a temp file, so a crash mid-write leaves the old file whole.</summary>
    private static void Write(string path, string text, bool ownerOnly)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        if (ownerOnly) TokenVault.RestrictToOwner(temp);
        File.Move(temp, path, overwrite: true);
    }
}
