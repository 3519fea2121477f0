namespace Renrozo.ModManager;

public sealed class SaveManagerState
{
    public int SchemaVersion { get; set; } = 1;
    public string SaveDirectory { get; set; } = "";
    public string? ActiveSetId { get; set; }
    public List<SavedGameSet> Sets { get; set; } = [];
}

/// <summary>A named set of saves; its files are the snapshot it points at.</summary>
public sealed class SavedGameSet
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string SnapshotId { get; set; } = "";
}

/// <summary>
/// The manifest of one backup folder. Hashes map each save file name to its SHA-256 in hex.
/// </summary>
public sealed class SaveSnapshot
{
    public int SchemaVersion { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ProfileName { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public bool Archived { get; set; }
    public Dictionary<string, string> Hashes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
