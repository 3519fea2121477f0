/*
 * Defines the stored mod manager model: mod packages grouped into profiles, plus the overall state
 * holding the game directory, current and previous lists, deployed file hashes, all profiles and
 * pending package removals.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrozo.ModManager;

public sealed class ModPackage
{
    /// <summary>
    /// Defaults to a new GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? FolderName { get; set; }
    public Dictionary<string, string>? ContentHashes { get; set; }
}

public sealed class ModProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<ModPackage> Mods { get; set; } = [];
    public string? DirectoryId { get; set; }
    public string? SaveSetId { get; set; }
    public override string ToString() => Name;
}

public sealed record PendingPackageRemoval(string DirectoryId, string PackageId, string FolderName);

public sealed class ManagerState
{
    public int SchemaVersion { get; set; } = 2;
    public string GameDirectory { get; set; } = "";
    public string? ActiveProfileId { get; set; }
    public ModProfile? CurrentList { get; set; }
    public ModProfile? PreviousCurrentList { get; set; }
    public string? CurrentListSourceProfileId { get; set; }
    /// <summary>
    /// Populate makes deserialization add entries to this case-insensitive dictionary instead of
    /// replacing it with one that uses the default comparer.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> DeployedHashes { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<ModProfile> Profiles { get; set; } = [];
    public List<PendingPackageRemoval> PendingPackageRemovals { get; set; } = [];
}
