using System.Text.Json;

namespace CyleNo.Tray;

/// <summary>
/// The staging directory: where an update waits between "verified" and "user clicked
/// install". Lives under the data directory it is given.
/// </summary>
/// <remarks>
/// <see cref="Save"/> writes through a temp file, so a crash mid-write must not leave
/// torn JSON.
/// </remarks>
public sealed class UpdateStore(string dataDirectory)
{
    public string Directory { get; } = Path.Combine(dataDirectory, "updates");

    private string StagedPath => Path.Combine(Directory, "staged.json");

    /// <summary>The path of a file inside the staging directory.</summary>
    public string PathFor(string fileName)
    {
        // latest.json is the server's word on the file name, and this path feeds a
        // download: nothing given here may pick our own directory or reach outside it.
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains("..")
            || fileName.IndexOfAny(['/', '\\']) >= 0 || Path.GetFileName(fileName) != fileName)
            throw new ArgumentException($"UpdateStore: bad file name '{fileName}'", nameof(fileName));
        // Only reached with a plain single-segment name, so the result always sits directly inside
        // Directory.
        return Path.Combine(Directory, fileName);
    }

    /// <summary>
    /// Null on a missing file, unreadable JSON, or a literal "null" body.
    /// </summary>
    public StagedUpdate? Load()
    {
        try
        {
            return File.Exists(StagedPath)
                ? JsonSerializer.Deserialize<StagedUpdate>(File.ReadAllText(StagedPath))
                : null;
        }
        catch { return null; } // torn or unreadable: no candidate, least surprise
    }

    public void Save(StagedUpdate update)
    {
        // Created on demand because Clear removes the whole directory.
        System.IO.Directory.CreateDirectory(Directory);
        var temp = StagedPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(update, Json));
        // A leftover .tmp from an earlier crash is simply overwritten by the next save.
        File.Move(temp, StagedPath, overwrite: true); // atomic on the same volume
    }

    public void Clear()
    {
        // Removes downloaded installers along with staged.json, not just the metadata.
        if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, recursive: true);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
