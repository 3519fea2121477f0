/*
 * Keeps mod lists for one game folder. Each list's packages, readmes and settings are stored under
 * a data directory, and the manager copies, reviews and deploys them into the game's BepInEx
 * folders. All bookkeeping lives in one ManagerState that Save writes to state.json. Most mutators
 * change State in memory, call Save, and undo their in-memory changes if the save throws.
 * Game-folder replacements go through Commit, which backs up each target and writes pending.json
 * before touching anything; Recover uses that journal to roll back, both after a failure and at
 * the next construction. Most file-changing paths first call EnsureStopped so the game is not
 * running.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Renrozo.ModManager;

public sealed class ProfileManager : IDisposable {
    /// <summary>
    /// Lease on the game directory taken in the constructor; it is released by Dispose, or
    /// immediately if the constructor throws after acquiring it.
    /// </summary>
    private readonly IDisposable sessionLock;
    /// <summary>
    /// Optional callback invoked with stage names such as "list-snapshot-ready",
    /// "backed-up:BepInEx/config" or "state-saved" between steps of multi-step operations; when
    /// null, no callbacks are made.
    /// </summary>
    private readonly Action<string>? checkpoint;
    /// <summary>
    /// Every list this manager owns: saved profiles plus the current list and the preserved
    /// previous current list when they exist. Public methods use it as the membership test before
    /// touching a list's directories.
    /// </summary>
    private IEnumerable<ModProfile> ManagedProfiles => State.Profiles
        .Concat(State.CurrentList is null ? Array.Empty<ModProfile>() : [State.CurrentList])
        .Concat(State.PreviousCurrentList is null ? Array.Empty<ModProfile>() : [State.PreviousCurrentList]);
    /// <summary>
    /// Lazily creates the working list from the active profile, or else the first saved profile, or
    /// else an empty list. Building it through CopyListSnapshot copies files, so the first call
    /// requires the game to be stopped.
    /// </summary>
    public ModProfile GetCurrentList() {
        if (State.CurrentList is not null) return State.CurrentList;
        var source = State.Profiles.FirstOrDefault(p => p.Id == State.ActiveProfileId) ?? State.Profiles.FirstOrDefault();
        var list = source is null ? new ModProfile { Name = "Current modlist" } : CopyListSnapshot(source);
        // Called before saving so the new list's DirectoryId is assigned and ends up in
        // state.json.
        ProfileDirectory(list);
        State.CurrentList = list;
        State.CurrentListSourceProfileId = source?.Id;
        // On a failed save the list is dropped from State, so the next call builds a fresh
        // snapshot rather than using an unsaved one.
        try { Save(); } catch { State.CurrentList = null; State.CurrentListSourceProfileId = null; throw; }
        return list;
    }

    public ModProfile ImportInstalledToCurrentList()
        => ImportInstalledToCurrentList(null);

    /// <summary>
    /// Turns whatever is installed in the game folder into a new current list that becomes the
    /// active list. When a review is passed, it is checked both before and after the copy, so a
    /// change made while copying aborts before State is switched.
    /// </summary>
    public ModProfile ImportInstalledToCurrentList(DeploymentReview? reviewed) {
        EnsureStopped();
        if (reviewed is not null) ValidateDeploymentReview(GetCurrentList(), reviewed);
        // The existing current list's SaveSetId carries over to the replacement list.
        var list = new ModProfile { Name = "Current modlist", SaveSetId = State.CurrentList?.SaveSetId };
        var plugins = Path.Combine(GameDirectory, "BepInEx/plugins");
        var config = Path.Combine(GameDirectory, "BepInEx/config");
        // True when both maps hold the same number of entries and every key of a maps to the same
        // value in b. Key matching follows b's comparer.
        bool Equal(Dictionary<string, string> a, Dictionary<string, string> b) =>
            a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var value) && value == p.Value);
        // Hashes taken before any copying, so later comparisons can detect plugins or settings
        // that were edited while the import ran.
        var beforePlugins = SafeFiles.Hashes(plugins);
        var beforeConfig = SafeFiles.Hashes(config);
        // Each top-level entry becomes its own package. For example, a plugins folder holding
        // "A.dll" and a folder "B" yields two packages first named "A" and "B".
        var entries = Directory.Exists(plugins) ? Directory.GetFileSystemEntries(plugins) : [];
        foreach (var entry in entries) {
            var mod = new ModPackage { Name = Path.GetFileNameWithoutExtension(entry) };
            // The entry keeps its own name inside the package directory, so folder "B" is copied
            // to mods/<folder>/B rather than having its contents flattened.
            var target = SafeFiles.Inside(PackageDirectory(list, mod), Path.GetFileName(entry));
            if (Directory.Exists(entry)) SafeFiles.CopyTree(entry, target);
            else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(entry, target); }
            var scan = PluginScanner.Scan(SafeFiles.Files(PackageDirectory(list, mod)));
            // When plugins are found, the display name becomes their distinct names joined with "
            // + ", for example "Foo + Bar".
            if (scan.Plugins.Count > 0) mod.Name = string.Join(" + ", scan.Plugins.Select(p => p.Name).Distinct());
            mod.ContentHashes = SafeFiles.Hashes(PackageDirectory(list, mod));
            list.Mods.Add(mod);
        }
        var listConfig = Path.Combine(ProfileDirectory(list), "config");
        SafeFiles.CopyTree(config, listConfig);
        // Merges all packages' relative hashes back into one map that should reproduce the plugins
        // folder. Dictionary.Add throws if two packages report the same relative path.
        var expectedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in list.Mods)
            foreach (var file in package.ContentHashes)
                expectedHashes.Add(
                    file.Key,
                    file.Value);
        // Four checks: the copies reproduce the original plugins, the plugins folder is unchanged,
        // the stored config matches, and the game config is unchanged.
        if (!Equal(beforePlugins, expectedHashes) || !Equal(beforePlugins, SafeFiles.Hashes(plugins))
            || !Equal(beforeConfig, SafeFiles.Hashes(listConfig)) || !Equal(beforeConfig, SafeFiles.Hashes(config)))
            throw new IOException("Installed files changed during import. Close other mod tools and try again.");
        checkpoint?.Invoke("installed-list-ready");
        // Checked again after copying because the copy can take long enough for the game folder or
        // list to change.
        if (reviewed is not null) ValidateDeploymentReview(GetCurrentList(), reviewed);
        // A copy of the old state.json is kept in a "Previous modlist" backup before the current
        // list is replaced.
        BackupListState();
        var previousList = State.CurrentList;
        var previousBackup = State.PreviousCurrentList;
        var previousSource = State.CurrentListSourceProfileId;
        var previousActive = State.ActiveProfileId;
        var previousDeployed = State.DeployedHashes;
        State.CurrentList = list;
        State.PreviousCurrentList = null;
        State.CurrentListSourceProfileId = null;
        State.ActiveProfileId = list.Id;
        // The installed files are now what this list counts as deployed, so ReviewDeployment
        // reports no conflict for them afterwards.
        State.DeployedHashes = beforePlugins;
        try { Save(); } catch {
            State.CurrentList = previousList;
            State.PreviousCurrentList = previousBackup;
            State.CurrentListSourceProfileId = previousSource;
            State.ActiveProfileId = previousActive;
            State.DeployedHashes = previousDeployed;
            throw;
        }
        return list;
    }

    /// <summary>
    /// Replaces the current list with a fresh copy of a saved profile. Any exception from the copy
    /// leaves State untouched, because the copy is made before anything is reassigned.
    /// </summary>
    public void LoadCurrentListFromProfile(ModProfile profile) {
        RequireSavedProfile(profile);
        var copy = CopyListSnapshot(profile);
        var previousList = State.CurrentList;
        var previousBackup = State.PreviousCurrentList;
        var previousSource = State.CurrentListSourceProfileId;
        BackupListState();
        // Only a current list that is also the deployed one is kept as PreviousCurrentList,
        // because its settings live in the game folder and ConfigRoot must still be able to reach
        // it through ManagedProfiles.
        if (previousList?.Id == State.ActiveProfileId) State.PreviousCurrentList = previousList;
        State.CurrentList = copy;
        State.CurrentListSourceProfileId = profile.Id;
        try { Save(); } catch {
            State.CurrentList = previousList;
            State.PreviousCurrentList = previousBackup;
            State.CurrentListSourceProfileId = previousSource;
            throw;
        }
    }

    /// <summary>
    /// Overwrites a saved profile with a fresh copy of the current list. The profile is pointed at
    /// the copy's directory and mods; the files of its old directory are not deleted here.
    /// </summary>
    public void SaveCurrentListToProfile(ModProfile profile) {
        RequireSavedProfile(profile);
        var copy = CopyListSnapshot(GetCurrentList());
        var previousDirectory = profile.DirectoryId;
        var previousMods = profile.Mods;
        var previousSaveSet = profile.SaveSetId;
        var previousActive = State.ActiveProfileId;
        var previousBackup = State.PreviousCurrentList;
        var previousSource = State.CurrentListSourceProfileId;
        BackupListState();
        // If the profile is the one whose files are in the game folder, its old contents are
        // preserved as PreviousCurrentList and that object becomes the active list. The game
        // therefore stays matched to a list that still describes what was deployed.
        if (profile.Id == previousActive) {
            State.PreviousCurrentList = new ModProfile {
                Name = profile.Name,
                DirectoryId = previousDirectory ?? Path.GetFileName(ProfileDirectory(profile)),
                Mods = CopyMods(previousMods),
                SaveSetId = previousSaveSet
            };
            State.ActiveProfileId = State.PreviousCurrentList.Id;
        }
        // Falls back to the copy's Id when it has no DirectoryId.
        profile.DirectoryId = copy.DirectoryId ?? copy.Id;
        profile.Mods = copy.Mods;
        profile.SaveSetId = copy.SaveSetId;
        State.CurrentListSourceProfileId = profile.Id;
        try { Save(); } catch {
            profile.DirectoryId = previousDirectory;
            profile.Mods = previousMods;
            profile.SaveSetId = previousSaveSet;
            State.ActiveProfileId = previousActive;
            State.PreviousCurrentList = previousBackup;
            State.CurrentListSourceProfileId = previousSource;
            throw;
        }
    }

    /// <summary>
    /// Accepts only lists held in State.Profiles, so the working list or the preserved previous
    /// list cannot be used as a saved profile.
    /// </summary>
    private void RequireSavedProfile(ModProfile profile) {
        if (!State.Profiles.Contains(profile)) throw new ArgumentException("Choose a saved profile.");
    }

    /// <summary>
    /// Copies state.json into a new "Previous modlist" folder under backups; this does nothing
    /// before the first save. File.Copy here does not overwrite, so it relies on the operation
    /// folder being new.
    /// </summary>
    private void BackupListState() {
        if (!File.Exists(StateFile)) return;
        var root = Path.Combine(DataDirectory, "backups");
        var folder = ReadableFolders.Operation(root, "Previous modlist");
        var destination = SafeFiles.Inside(DataDirectory, "backups/" + folder + "/state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(StateFile, destination);
    }

    /// <summary>
    /// Deep-copies package records: same Id and FolderName, with a separate hash dictionary. The
    /// copy resolves to same-named folders under another profile directory, and editing it does not
    /// alter the source records.
    /// </summary>
    private static List<ModPackage> CopyMods(IEnumerable<ModPackage> mods)
        => mods.Select(m => new ModPackage {
            Id = m.Id, Name = m.Name, FolderName = m.FolderName, Enabled = m.Enabled,
            ContentHashes = m.ContentHashes is null ? null : new Dictionary<string, string>(m.ContentHashes)
        }).ToList();

    /// <summary>
    /// Builds a new list with copies of the source's packages, readmes and settings. Each package
    /// is checked against its recorded ContentHashes first, and each copied tree is verified.
    /// ConfigRoot returns the game's own config folder for the active list.
    /// </summary>
    private ModProfile CopyListSnapshot(ModProfile source) {
        EnsureStopped();
        var copy = new ModProfile { Name = "Current modlist", Mods = CopyMods(source.Mods), SaveSetId = source.SaveSetId };
        // Hashes the source before and after copying and the destination after. All three must
        // have identical keys and values, otherwise the copy is treated as interrupted by another
        // writer.
        void CopyVerified(string from, string to) {
            var before = SafeFiles.Hashes(from);
            SafeFiles.CopyTree(from, to);
            var after = SafeFiles.Hashes(from);
            var copied = SafeFiles.Hashes(to);
            if (before.Count != after.Count || before.Count != copied.Count || before.Any(p => !after.TryGetValue(p.Key, out var a)
                || a != p.Value || !copied.TryGetValue(p.Key, out var b) || b != p.Value))
                throw new IOException("Modlist files changed during copying. Close other mod tools and try again.");
        }
        foreach (var mod in source.Mods) {
            var before = SafeFiles.Hashes(PackageDirectory(source, mod));
            // Packages with no recorded hashes skip this check; otherwise any added, missing or
            // altered file blocks the copy.
            if (mod.ContentHashes is not null && (before.Count != mod.ContentHashes.Count
                || before.Any(p => !mod.ContentHashes.TryGetValue(p.Key, out var h) || h != p.Value)))
                throw new IOException("Stored package changed: " + mod.Name + ". Reinstall it before saving or loading the list.");
            CopyVerified(PackageDirectory(source, mod), PackageDirectory(copy, mod));
            CopyVerified(DocumentationDirectory(source, mod), DocumentationDirectory(copy, mod));
        }
        CopyVerified(ConfigRoot(source), SafeFiles.Inside(ProfileDirectory(copy), "config"));
        checkpoint?.Invoke("list-snapshot-ready");
        return copy;
    }

    /// <summary>
    /// Compares three views of the plugins folder: what the game folder holds now, what was
    /// recorded at the last deployment, and what the list's packages would deploy. From this it
    /// builds one row per relevant path, a conflict flag, and fingerprints that
    /// ValidateDeploymentReview later compares.
    /// </summary>
    public DeploymentReview ReviewDeployment(ModProfile profile) {
        if (!ManagedProfiles.Contains(profile)) throw new ArgumentException("Select a list belonging to this manager.");
        var gamePlugins = SafeFiles.Hashes(Path.Combine(GameDirectory, "BepInEx/plugins"));
        var gameConfig = SafeFiles.Hashes(Path.Combine(GameDirectory, "BepInEx/config"));
        var deployed = new Dictionary<string, string>(State.DeployedHashes, StringComparer.OrdinalIgnoreCase);
        var list = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each plugin-relative path to every package that provides it, because deployment
        // merges all enabled packages into one plugins folder.
        var pluginSources = new Dictionary<string, List<(ModPackage Package, string Hash)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in profile.Mods)
            foreach (var (relative, hash) in SafeFiles.Hashes(PackageDirectory(profile, package))) {
                // Keys are prefixed with "mods/<package id>/" so identical paths from two packages
                // stay distinct in the stored-file fingerprint.
                list.Add(
                    "mods/" + package.Id + "/" + relative,
                    hash);
                if (!pluginSources.TryGetValue(relative, out var sources))
                    pluginSources[relative] = sources = [];
                sources.Add((package, hash));
            }
        var configuration = SafeFiles.Hashes(ConfigRoot(profile));
        foreach (var (relative, hash) in configuration)
            list.Add("config/" + relative, hash);
        var differences = new List<DeploymentDifference>();
        var hasConflict = false;
        // Visits every path known to any of the three views once, in case-insensitive order, so
        // the rows are listed in a stable order.
        foreach (var relative in gamePlugins.Keys.Concat(deployed.Keys).Concat(pluginSources.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) {
            gamePlugins.TryGetValue(relative, out var gameHash);
            deployed.TryGetValue(relative, out var deployedHash);
            // A game hash differing from the deployed hash counts as a conflict. This includes
            // files added since deployment (deployed null) and files deleted since then (game
            // null).
            var hashChanged = gameHash != deployedHash;
            hasConflict |= hashChanged;
            var sources = pluginSources.GetValueOrDefault(relative) ?? [];
            var enabled = sources.Where(o => o.Package.Enabled).ToArray();
            var unchanged = enabled.Length == 1 && enabled[0].Hash == gameHash;
            // Rows are skipped only without a conflict and when either exactly one enabled package
            // matches the game contents, or the file is absent and nothing enabled provides it.
            // For example, two enabled packages with the same file always produce a row.
            if (!hashChanged && (unchanged || gameHash is null && enabled.Length == 0)) continue;

            // The first matching case wins: missing, newly added, changed, then unchanged.
            var gameState = gameHash is null ? "Missing from game folder"
                            : deployedHash is null ? "Added to game folder since last deployment"
                            : hashChanged ? "Changed in game folder since last deployment"
                            : "Present; unchanged since last deployment";
            // Each providing package is described, with enabled packages compared to the game
            // copy, for example "Foo — enabled; different contents".
            var listState = sources.Count == 0 ? "Not in current manager list (will not be deployed)"
                            : string.Join("; ", sources.Select(o => o.Package.Name + (o.Package.Enabled
                                              ? gameHash is null ? " — enabled; will be added to game"
                                                : o.Hash == gameHash ? " — enabled; same contents" : " — enabled; different contents"
                                              : " — unticked; will not be deployed")));
            var whatChanged = hashChanged ? "Conflict: game folder differs from last deployment" : "Pending manager-list change";
            differences.Add(new DeploymentDifference("BepInEx/plugins/" + relative, gameState, listState, whatChanged));
        }

        // With no active list yet, any existing game settings have never been stored by the
        // manager, so every config file is listed and the review counts as a conflict.
        var unsafeBeforeImport = State.ActiveProfileId is null && gameConfig.Count > 0;
        foreach (var relative in gameConfig.Keys.Concat(configuration.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) {
            gameConfig.TryGetValue(relative, out var game);
            configuration.TryGetValue(relative, out var stored);
            // Outside that case, only config files whose game and stored hashes differ (including
            // one side missing) are listed.
            if (!unsafeBeforeImport && game == stored) continue;
            differences.Add(new DeploymentDifference(
                "BepInEx/config/" + relative,
                game is null ? "Missing from game folder" : "Present in game folder",
                stored is null ? "Not in current manager settings" : game == stored ? "Same contents in current manager settings" : "Current manager settings differ",
                unsafeBeforeImport ? "Conflict: existing game settings have not been imported" : "Settings replaced when deploying this list"));
        }
        // Game hashes are kept under "plugins/" and "config/" prefixes so the two trees cannot
        // collide in one map.
        var gameFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (relative, hash) in gamePlugins) gameFiles.Add("plugins/" + relative, hash);
        foreach (var (relative, hash) in gameConfig) gameFiles.Add("config/" + relative, hash);
        return new DeploymentReview {
            GameDirectory = GameDirectory,
            ManagerDirectory = ProfileDirectory(profile),
            HasConflict = hasConflict || unsafeBeforeImport,
            Differences = differences,
            GameFiles = gameFiles,
            StoredFiles = list,
            ListState = JsonSerializer.Serialize(profile, Storage.Json)
        };
    }

    /// <summary>
    /// Recomputes the review and requires the directories, list JSON and both file-hash maps to
    /// equal those that were reviewed. Differences and HasConflict are not compared, since they are
    /// derived from these.
    /// </summary>
    private void ValidateDeploymentReview(ModProfile profile, DeploymentReview reviewed) {
        var current = ReviewDeployment(profile);
        static bool Same(Dictionary<string, string> a, Dictionary<string, string> b) =>
            a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var value) && value == p.Value);
        if (current.GameDirectory != reviewed.GameDirectory || current.ManagerDirectory != reviewed.ManagerDirectory
            || current.ListState != reviewed.ListState || !Same(current.GameFiles, reviewed.GameFiles)
            || !Same(current.StoredFiles, reviewed.StoredFiles))
            throw new IOException("Files or the modlist changed after the conflict window was opened. Nothing was overwritten. Click Play again to review the latest differences.");
    }

    /// <summary>
    /// The active list's live settings are the game's BepInEx/config folder; every other list uses
    /// its own stored config folder.
    /// </summary>
    private string ConfigRoot(ModProfile profile) {
        if (!ManagedProfiles.Contains(profile)) throw new ArgumentException("Select the current modlist.");
        return profile.Id == State.ActiveProfileId
            ? SafeFiles.Inside(GameDirectory, "BepInEx/config")
            : SafeFiles.Inside(ProfileDirectory(profile), "config");
    }

    /// <summary>
    /// Returns, relative to the list's config root and sorted, the .cfg files belonging to the
    /// mod's plugins. A file matches when its name equals a plugin GUID, or when it is at most 2
    /// MiB and one of its first 20 lines is a "## Plugin GUID: " header naming one.
    /// </summary>
    public IReadOnlyList<string> FindModConfigs(ModProfile profile, ModPackage mod) {
        if (!profile.Mods.Contains(mod)) throw new ArgumentException("Select a mod in the current list.");
        var ids = PluginScanner.Scan(SafeFiles.Files(PackageDirectory(profile, mod))).Plugins
            .Select(p => p.Guid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var root = ConfigRoot(profile);
        return SafeFiles.Files(root)
            .Where(f => Path.GetExtension(f).Equals(".cfg", StringComparison.OrdinalIgnoreCase))
            .Where(f => ids.Contains(Path.GetFileNameWithoutExtension(f))
                || new FileInfo(f).Length <= 2 * 1024 * 1024
                    && File.ReadLines(f).Take(20).Any(l => l.StartsWith("## Plugin GUID: ", StringComparison.Ordinal)
                    && ids.Contains(l[16..].Trim())))
            .Select(f => Path.GetRelativePath(root, f))
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Only paths returned by FindModConfigs can be opened, so the relative path cannot name some
    /// other file.
    /// </summary>
    public ModConfigDocument OpenModConfig(ModProfile profile, ModPackage mod, string relativePath) {
        EnsureStopped();
        if (!FindModConfigs(profile, mod).Contains(relativePath, StringComparer.OrdinalIgnoreCase))
            throw new IOException("No matching BepInEx configuration was found for this mod.");
        return new ModConfigDocument(SafeFiles.Inside(ConfigRoot(profile), relativePath), relativePath);
    }

    /// <summary>
    /// Returns null when the document has no edits, otherwise the location holding the backup.
    /// Before anything is written, the path, the discovery result and the file's bytes must all
    /// still match what was opened.
    /// </summary>
    public string? SaveModConfig(ModProfile profile, ModPackage mod, ModConfigDocument document) {
        EnsureStopped();
        var root = ConfigRoot(profile);
        var target = SafeFiles.Inside(root, document.RelativePath);

        // Revalidate the discovery result and current bytes before rendering.
        if (!target.Equals(document.SourcePath, StringComparison.OrdinalIgnoreCase)
            || !FindModConfigs(profile, mod).Contains(document.RelativePath, StringComparer.OrdinalIgnoreCase))
            throw new IOException("The modlist or configuration source changed. Close and reopen Settings.");

        if (!File.ReadAllBytes(target).SequenceEqual(document.OriginalBytes))
            throw new IOException("This file changed outside the editor. Close and reopen Settings before saving.");
        if (!document.IsDirty) return null;
        var rendered = document.Render();

        // For the active list the file sits in the game folder, so the whole config folder is
        // staged, the one file is changed there, and Commit swaps the folder in with a backup and
        // journal.
        if (profile.Id == State.ActiveProfileId) {
            var staging = SafeFiles.Inside(DataDirectory, "work/" + ReadableFolders.Operation(Path.Combine(DataDirectory, "work"), "Settings update"));
            try {
                // Snapshot the whole directory, modify only the target, then replace it through a journaled commit.
                var before = SafeFiles.Hashes(root);
                SafeFiles.CopyTree(root, staging);
                var copied = SafeFiles.Hashes(staging);
                var after = SafeFiles.Hashes(root);
                if (before.Count != copied.Count || before.Count != after.Count || before.Any(p =>
                        !copied.TryGetValue(p.Key, out var h) || h != p.Value || !after.TryGetValue(p.Key, out var n) || n != p.Value))
                    throw new IOException("Settings changed while preparing the save. Reopen Settings.");
                if (!File.ReadAllBytes(SafeFiles.Inside(staging, document.RelativePath)).SequenceEqual(document.OriginalBytes))
                    throw new IOException("Settings changed while preparing the save. Reopen Settings.");
                File.WriteAllBytes(SafeFiles.Inside(staging, document.RelativePath), rendered);
                // Save is passed only to satisfy Commit's step order. State itself is unchanged,
                // but it is saved before pending.json is removed.
                Commit(new Dictionary<string, string> { ["BepInEx/config"] = staging }, Save);
                // The exact Commit backup folder is not returned, so the backups root is reported
                // instead.
                return Path.Combine(DataDirectory, "backups");
            } finally { SafeFiles.DeleteTree(staging); }
        }

        // For a stored list, the single file is backed up under a "Settings <profile name>"
        // operation folder, keeping its relative path.
        var destination = SafeFiles.Inside(DataDirectory, "backups/" + ReadableFolders.Operation(Path.Combine(DataDirectory, "backups"), "Settings " + profile.Name) + "/" + document.RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(target, destination);
        if (!File.ReadAllBytes(destination).SequenceEqual(document.OriginalBytes))
            throw new IOException("Settings changed during backup. Reopen Settings.");
        // The temporary file sits beside the target so the final move replaces the file in one
        // step. The finally block removes it if the move never happened.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temporary, rendered);
              EnsureStopped(); if (!File.ReadAllBytes(target).SequenceEqual(document.OriginalBytes)) throw new IOException("Settings changed before saving. Reopen Settings.");
              File.Move(temporary, target, true); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return destination;
    }
    /// <summary>
    /// Removes packages from a list and deletes their stored files. Removals are recorded in saved
    /// state before any deletion, so deletion interrupted by a crash or a locked file is retried at
    /// the next startup or cleanup.
    /// </summary>
    public void UninstallPackages(ModProfile profile, IEnumerable<ModPackage> packages) {
        if (!ManagedProfiles.Contains(profile)) throw new ArgumentException("Select the current modlist.");
        var selected = packages.Distinct().ToArray();
        // An empty selection returns before any validation or save.
        if (selected.Length == 0) return;
        if (selected.Any(m => !profile.Mods.Contains(m))) throw new ArgumentException("Select mods belonging to this list.");

        // If another profile still shares this list's directory and package, refuse: its stored copy must not be deleted.
        ProfileDirectory(profile);
        var directoryId = profile.DirectoryId;
        var removals = selected.Select(m => new PendingPackageRemoval(directoryId, m.Id, m.FolderName ?? Path.GetFileName(PackageDirectory(profile, m)))).ToArray();
        foreach (var removal in removals) {
            // A preserved previous list built by SaveCurrentListToProfile can share this directory
            // and package ids. Deleting the folder would then destroy files that list still refers
            // to.
            if (ManagedProfiles.Any(p => !ReferenceEquals(p, profile) && p.DirectoryId == directoryId &&
                    p.Mods.Any(m => m.Id == removal.PackageId)))
                throw new IOException("This package shares storage with legacy recovery data. Import installed mods into the current list before uninstalling it.");
            // Resolve and verify the removal paths before the state change is saved.
            foreach (var directory in RemovalDirectories(removal)) _ = SafeFiles.Files(directory).ToArray();
        }

        var before = profile.Mods.ToList();
        var beforeRemovals = State.PendingPackageRemovals.ToList();
        // The removed package objects are the selected ones, and the rollback below restores the
        // same objects in their old order.
        profile.Mods.RemoveAll(m => selected.Contains(m));
        State.PendingPackageRemovals.AddRange(removals);
        try { Save(); } catch { profile.Mods.Clear(); profile.Mods.AddRange(before); State.PendingPackageRemovals = beforeRemovals; throw; }
        checkpoint?.Invoke("uninstall-state-saved");
        // Cleanup errors propagate to the caller, but the uninstall itself is already saved; the
        // pending entries remain for a retry.
        CleanupUninstalledPackages();
    }

    /// <summary>
    /// Because this is an iterator, the three validations run only when the caller starts
    /// enumerating, not when the method is called.
    /// </summary>
    private IEnumerable<string> RemovalDirectories(PendingPackageRemoval removal) {
        ReadableFolders.Validate(removal.DirectoryId);
        CheckId(removal.PackageId);
        ReadableFolders.Validate(removal.FolderName);
        yield return SafeFiles.Inside(DataDirectory, removal.DirectoryId + "/mods/" + removal.FolderName);
        yield return SafeFiles.Inside(DataDirectory, removal.DirectoryId + "/docs/" + removal.FolderName);
    }

    /// <summary>
    /// Works on a snapshot of the pending list because entries are removed inside the loop. It
    /// stops at the first failure, leaving that entry and later ones pending. Each successful
    /// deletion is saved separately, so finished entries are not repeated.
    /// </summary>
    public void CleanupUninstalledPackages() {
        foreach (var removal in State.PendingPackageRemovals.ToArray()) {
            // The exact package that was uninstalled must be missing from every list before deleting its storage.
            if (ManagedProfiles.Any(p => p.DirectoryId == removal.DirectoryId && p.Mods.Any(m => m.Id == removal.PackageId)))
                throw new IOException("Pending package removal overlaps an installed mod. Preserve manager data before repairing its state.");
            try { foreach (var directory in RemovalDirectories(removal)) SafeFiles.DeleteTree(directory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { throw new IOException("The mod was uninstalled, but some stored files could not be deleted. Close programs using them, then click Refresh checks or restart the manager to retry. " + ex.Message, ex); }
            State.PendingPackageRemovals.Remove(removal);
            try { Save(); } catch { State.PendingPackageRemovals.Add(removal); throw; }
        }
    }
    public string GameDirectory { get; }
    public string DataDirectory { get; }
    public ManagerState State { get; private set; }
    string StateFile => Path.Combine(DataDirectory, "state.json");
    string PendingFile => Path.Combine(DataDirectory, "pending.json");
    /// <summary>
    /// Uses the application's base directory as the location for portable storage.
    /// </summary>
    public ProfileManager(string gameDirectory, Action<string>? transactionCheckpoint = null)
        : this(gameDirectory, AppContext.BaseDirectory, transactionCheckpoint) {
    }
    /// <summary>
    /// The order matters: the path is normalized and validated, the lease is taken, any interrupted
    /// commit is rolled back, and only then is state loaded and checked. Any failure after the
    /// lease is acquired releases it.
    /// </summary>
    public ProfileManager(string gameDirectory, string executableDirectory, Action<string>? transactionCheckpoint = null) {
        // Full path without a trailing separator, so "C:\Game\" and "C:\Game" give the same
        // GameDirectory.
        GameDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDirectory));
        ValidateGame(GameDirectory);
        sessionLock = ManagerLease.Acquire("game", GameDirectory);
        checkpoint = transactionCheckpoint;
        try {
            DataDirectory = new PortableStorage(executableDirectory).PrepareGameData(GameDirectory);
            // Never replay a pending recovery until the game has been proven closed.
            if (File.Exists(PendingFile)) { EnsureStopped(); Recover(); }
            State = File.Exists(StateFile) ? Storage.Read<ManagerState>(StateFile)
                                           : new ManagerState { GameDirectory = GameDirectory };
            // Only schema version 2 is accepted, and the stored game folder must have the same
            // PortableStorage identity as this one.
            if (State.SchemaVersion != 2 ||
                PortableStorage.Identity(State.GameDirectory) != PortableStorage.Identity(GameDirectory))
                throw new InvalidDataException("Manager state is for another game folder or schema. Preserve it and inspect before continuing.");
            // Ids and folder names are checked at load because they are later joined into file
            // paths.
            foreach (var profile in ManagedProfiles) { CheckId(profile.Id); if (profile.DirectoryId is not null) ReadableFolders.Validate(profile.DirectoryId); foreach (var mod in profile.Mods) CheckId(mod.Id); }
            foreach (var removal in State.PendingPackageRemovals) { ReadableFolders.Validate(removal.DirectoryId); CheckId(removal.PackageId); ReadableFolders.Validate(removal.FolderName); }

            // A failed cleanup must not make the app unable to start.
            // The pending registry remains, and the next startup/refresh retries cleanup.
            try { CleanupUninstalledPackages(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        } catch { sessionLock.Dispose(); throw; }
    }
    public static void ValidateGame(string path) {
        SafeFiles.NoLinks(path);
        if (!File.Exists(Path.Combine(path, "Renrozo.exe")) || !File.Exists(Path.Combine(path, "Renrozo_Data", "Managed", "Assembly-CSharp.dll")))
            throw new IOException("Choose the Renrozo folder containing Renrozo.exe and Renrozo_Data/Managed/Assembly-CSharp.dll.");
    }
    /// <summary>
    /// The predicate disposes the process object it receives and returns true, so finding any
    /// process named Renrozo throws.
    /// </summary>
    public static void EnsureStopped() {
        if (Process.GetProcessesByName("Renrozo").Any(p => { p.Dispose(); return true; })) throw new IOException("Close Renrozo before changing mods, installing BepInEx or recovering a deployment.");
    }
    /// <summary>
    /// Valid ids are GUIDs in "N" form: exactly 32 hexadecimal digits without hyphens.
    /// </summary>
    static void CheckId(string id) { if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid profile or package identity."); }
    /// <summary>
    /// On first use this assigns a readable folder name to the profile. The change is only in
    /// memory until some later Save.
    /// </summary>
    public string ProfileDirectory(ModProfile profile) {
        CheckId(profile.Id); profile.DirectoryId ??= ReadableFolders.Create(DataDirectory, profile.Name); ReadableFolders.Validate(profile.DirectoryId); return SafeFiles.Inside(DataDirectory, profile.DirectoryId);
    }
    /// <summary>
    /// Same lazy assignment for the package's FolderName under the profile's mods folder.
    /// </summary>
    public string PackageDirectory(ModProfile profile, ModPackage mod) {
        CheckId(mod.Id); var parent = Path.Combine(ProfileDirectory(profile), "mods"); mod.FolderName ??= ReadableFolders.Create(parent, mod.Name); ReadableFolders.Validate(mod.FolderName); return SafeFiles.Inside(parent, mod.FolderName);
    }
    /// <summary>
    /// Calls PackageDirectory first so FolderName is assigned before it is used in the docs path.
    /// </summary>
    public string DocumentationDirectory(ModProfile profile, ModPackage mod) { PackageDirectory(profile, mod); return SafeFiles.Inside(ProfileDirectory(profile), "docs/" + mod.FolderName); }
    /// <summary>
    /// The file name must be "readme", optionally followed by ".", "_", space or "-" and more text,
    /// with no extension or .md, .txt, .markdown or .rst. For example, "README.md" and
    /// "readme-fr.txt" match, while "readmefile.txt" and "readme.pdf" do not.
    /// </summary>
    public static bool IsReadme(string path) => Regex.IsMatch(Path.GetFileName(path), @"^readme(?:[._ -].*)?$", RegexOptions.IgnoreCase)
        && new[] { "", ".md", ".txt", ".markdown", ".rst" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Prefers a file named exactly "readme" (any listed extension), then paths with fewer
    /// separators, then alphabetical order. Package files and documentation files compete together.
    /// </summary>
    public string? FindReadme(ModProfile profile, ModPackage mod) =>
        SafeFiles.Files(PackageDirectory(profile, mod)).Concat(SafeFiles.Files(DocumentationDirectory(profile, mod)))
            .Where(IsReadme)
            .OrderBy(f => Path.GetFileNameWithoutExtension(f).Equals("readme", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f.Count(c => c is '/' or '\\'))
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    /// <summary>
    /// Writes the entire State. Callers rely on it throwing to trigger their rollbacks.
    /// </summary>
    public void Save() => Storage.Write(StateFile, State);
    /// <summary>
    /// A cloned profile copies the clone's stored directory and package records with the same
    /// folder names. If the clone is the active list, its stored settings are replaced with the
    /// live game settings.
    /// </summary>
    public ModProfile CreateProfile(string name, ModProfile? clone = null) {
        name = ValidName(name);
        var next = new ModProfile { Name = name };
        if (clone is not null) {
            if (clone.Id == State.ActiveProfileId) EnsureStopped();
            SafeFiles.CopyTree(ProfileDirectory(clone), ProfileDirectory(next));
            // The live list's settings are in the game folder; copy those instead of the stored ones.
            if (clone.Id == State.ActiveProfileId) { var storeRoot = SafeFiles.Inside(ProfileDirectory(next), "config"); SafeFiles.DeleteTree(storeRoot); SafeFiles.CopyTree(SafeFiles.Inside(GameDirectory, "BepInEx/config"), storeRoot); }
            next.SaveSetId = clone.SaveSetId;
            next.Mods = clone.Mods.Select(m => new ModPackage { Id = m.Id, Name = m.Name, FolderName = m.FolderName, Enabled = m.Enabled,
                ContentHashes = m.ContentHashes is null ? null : new Dictionary<string, string>(m.ContentHashes) }).ToList();
        }
        State.Profiles.Add(next); Save(); return next;
    }
    /// <summary>
    /// Trims the name and requires 1–80 characters, unique among saved profiles regardless of case;
    /// the profile being renamed does not count against itself.
    /// </summary>
    private string ValidName(string name, ModProfile? renamed = null) {
        name = name.Trim();
        if (name.Length == 0 || name.Length > 80 || State.Profiles.Any(p => p != renamed && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Use a unique profile name of 1–80 characters.");
        return name;
    }
    /// <summary>
    /// An unchanged name skips validation and saving; the profile itself is no duplicate of the
    /// new name.
    /// </summary>
    public void Rename(ModProfile profile, string name) { if (name.Trim() != profile.Name) { profile.Name = ValidName(name, profile); Save(); } }
    /// <summary>
    /// Only removes the profile from State; its stored directory stays on disk.
    /// </summary>
    public void Delete(ModProfile profile) {
        if (profile.Id == State.ActiveProfileId) throw new IOException("Launch another list before deleting the profile associated with the installed game.");
        State.Profiles.Remove(profile); Save();
    }
    /// <summary>
    /// Creates a saved profile from the installed plugins and settings and marks it as deployed.
    /// Unlike ImportInstalledToCurrentList it does not verify hashes. On failure it removes the
    /// profile and restores the active id and deployed hashes, then saves again.
    /// </summary>
    public ModProfile ImportCurrent(string name) {
        EnsureStopped();
        var profile = CreateProfile(name); var (active, deployed) = (State.ActiveProfileId, State.DeployedHashes); try {
        var plugins = Path.Combine(GameDirectory, "BepInEx/plugins");
        SafeFiles.Files(plugins).ToArray();   // reject junctions before importing
        foreach (var entry in Directory.Exists(plugins) ? Directory.GetFileSystemEntries(plugins) : []) {
            var mod = new ModPackage { Name = Path.GetFileNameWithoutExtension(entry) };
            var target = SafeFiles.Inside(PackageDirectory(profile, mod), Path.GetFileName(entry));
            if (Directory.Exists(entry)) SafeFiles.CopyTree(entry, target);
            else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(entry, target); }
            var scan = PluginScanner.Scan(SafeFiles.Files(PackageDirectory(profile, mod)));
            if (scan.Plugins.Count > 0) mod.Name = string.Join(" + ", scan.Plugins.Select(p => p.Name).Distinct());
            mod.ContentHashes = SafeFiles.Hashes(PackageDirectory(profile, mod));
            profile.Mods.Add(mod);
        }
        SafeFiles.CopyTree(Path.Combine(GameDirectory, "BepInEx/config"), Path.Combine(ProfileDirectory(profile), "config"));
        // The plugin hashes are read after copying, so they become the deployed baseline for
        // ReviewDeployment.
        State.ActiveProfileId = profile.Id; State.DeployedHashes = SafeFiles.Hashes(Path.Combine(GameDirectory, "BepInEx/plugins")); Save(); return profile;
        } catch { State.Profiles.Remove(profile); State.ActiveProfileId = active; State.DeployedHashes = deployed; Save(); throw; }
    }
    /// <summary>
    /// Installs a plugin package from a ZIP or a single DLL into a list. The package is built in a
    /// temporary work folder that is always deleted, and the list is saved only after all checks
    /// pass.
    /// </summary>
    public ModPackage Install(ModProfile profile, string archiveOrDll) {
        var package = new ModPackage { Name = Path.GetFileNameWithoutExtension(archiveOrDll) };
        var work = SafeFiles.Inside(DataDirectory, "work/" + ReadableFolders.Operation(Path.Combine(DataDirectory, "work"), "Install"));
        Directory.CreateDirectory(work);
        try {
            var raw = Path.Combine(work, "raw"); Directory.CreateDirectory(raw);
            var extension = Path.GetExtension(archiveOrDll);
            if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)) SafeFiles.Extract(archiveOrDll, raw);
            else if (extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)) File.Copy(archiveOrDll, SafeFiles.Inside(raw, Path.GetFileName(archiveOrDll)));
            else throw new InvalidDataException("Choose a mod ZIP or DLL.");
            var files = SafeFiles.Files(raw).ToArray();
            // Finds the plugins root of each archive path. For example,
            // "Mod/BepInEx/plugins/X/a.dll" yields "Mod/BepInEx/plugins": the index of the marker
            // is 4, plus 15 characters gives a 19-character prefix.
            var roots = files.Select(f => Path.GetRelativePath(raw, f).Replace('\\', '/'))
                .Where(p => p.Contains("BepInEx/plugins/", StringComparison.OrdinalIgnoreCase))
                .Select(p => p[..(p.IndexOf("BepInEx/plugins/", StringComparison.OrdinalIgnoreCase) + "BepInEx/plugins".Length)])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (roots.Length > 1) throw new InvalidDataException("Archive contains multiple plugin roots.");
            // Without a plugins root, the whole extracted archive is taken as the plugin contents.
            var selected = roots.Length == 1 ? SafeFiles.Inside(raw, roots[0]) : raw;
            // A BepInEx folder without a plugins subfolder, such as a loader or config archive, is
            // refused rather than installed as plugins.
            if (roots.Length == 0 && files.Any(f => Path.GetRelativePath(raw, f).Replace('\\', '/').Split('/').Any(p => p.Equals("BepInEx", StringComparison.OrdinalIgnoreCase))))
                throw new InvalidDataException("Unsupported BepInEx archive. Only plugin packages are accepted here.");
            var scan = PluginScanner.Scan(SafeFiles.Files(selected));
            if (scan.Diagnostics.Any(d => d.Error)) throw new InvalidDataException(string.Join(Environment.NewLine, scan.Diagnostics.Where(d => d.Error)));
            if (scan.Plugins.Count == 0) throw new InvalidDataException("No BepInEx plugins were found in this package.");
            package.Name = string.Join(" + ", scan.Plugins.Select(p => p.Name).Distinct());
            SafeFiles.CopyTree(selected, PackageDirectory(profile, package));
            // Readmes anywhere in the archive are kept under docs with their archive-relative
            // paths, including ones already copied as package files.
            foreach (var doc in files.Where(IsReadme)) {
                var target = SafeFiles.Inside(DocumentationDirectory(profile, package), Path.GetRelativePath(raw, doc));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(doc, target);
            }
            // Preserve companion READMEs beside loose DLLs instead of dropping them with the temporary import folder.
            if (extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                foreach (var doc in Directory.EnumerateFiles(Path.GetDirectoryName(Path.GetFullPath(archiveOrDll))!).Where(IsReadme)) {
                    SafeFiles.NoLinks(doc); var target = SafeFiles.Inside(DocumentationDirectory(profile, package), Path.GetFileName(doc));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(doc, target);
                }
            package.ContentHashes = SafeFiles.Hashes(PackageDirectory(profile, package));
            profile.Mods.Add(package); Save(); return package;
        } finally { SafeFiles.DeleteTree(work); }
    }
    public void Uninstall(ModProfile profile, ModPackage mod) => UninstallPackages(profile, [mod]);
    /// <summary>
    /// Deployment sources: every file of every enabled package, with disabled packages ignored.
    /// </summary>
    public IEnumerable<string> EnabledFiles(ModProfile profile) => profile.Mods.Where(m => m.Enabled).SelectMany(m => SafeFiles.Files(PackageDirectory(profile, m)));
    /// <summary>
    /// Collects scanner findings, a note about pending removals, stored-package integrity problems,
    /// overlapping plugin paths, loader status and shared patchers. Apply refuses to deploy when
    /// any finding is an error.
    /// </summary>
    public List<Diagnostic> Diagnose(ModProfile profile) {
        var diagnostics = PluginScanner.Validate(PluginScanner.Scan(EnabledFiles(profile)));
        if (State.PendingPackageRemovals.Count > 0)
            diagnostics.Add(new Diagnostic(false, "Uninstalled package files are awaiting deletion. Close programs using the files and click Refresh checks, or restart the manager."));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in profile.Mods.Where(m => m.Enabled)) {
            var hashes = SafeFiles.Hashes(PackageDirectory(profile, mod));
            if (mod.ContentHashes is not null && (hashes.Count != mod.ContentHashes.Count || hashes.Any(p => !mod.ContentHashes.TryGetValue(p.Key, out var h) || h != p.Value)))
                diagnostics.Add(new Diagnostic(true, mod.Name + ": stored package files are missing or changed. Reinstall the package before applying."));
            foreach (var file in SafeFiles.Files(PackageDirectory(profile, mod)))
                if (!seen.Add(Path.GetRelativePath(PackageDirectory(profile, mod), file)))
                    diagnostics.Add(new Diagnostic(true, "Packages overwrite the same plugin file: " + Path.GetFileName(file)));
        }
        // Any status other than the exact ready text becomes an error diagnostic.
        if (LoaderStatus() != "BepInEx 5 ready") diagnostics.Add(new Diagnostic(true, LoaderStatus()));
        if (SafeFiles.Files(Path.Combine(GameDirectory, "BepInEx/patchers")).Any()) diagnostics.Add(new Diagnostic(false, "Global BepInEx patchers exist. Profiles isolate plugins and config; patchers remain shared."));
        return diagnostics;
    }
    /// <summary>
    /// Checks, in order: the core assembly exists, its major version is 5, the doorstop and
    /// preloader files exist, and doorstop_config.ini enables loading and targets the BepInEx
    /// preloader. The first failing check decides the message.
    /// </summary>
    public string LoaderStatus() {
        var core = Path.Combine(GameDirectory, "BepInEx/core/BepInEx.dll");
        SafeFiles.NoLinks(core); if (!File.Exists(core)) return "BepInEx is not installed. Use Install BepInEx.";
        try {
            var version = AssemblyName.GetAssemblyName(core).Version;
            if (version?.Major != 5) return "Unsupported BepInEx version: " + version + ". Renrozo requires BepInEx 5.";
            if (!File.Exists(Path.Combine(GameDirectory, "winhttp.dll")) || !File.Exists(Path.Combine(GameDirectory, "doorstop_config.ini")) || !File.Exists(Path.Combine(GameDirectory, "BepInEx/core/BepInEx.Preloader.dll")))
                return "BepInEx loader is incomplete. Repair it manually before launching modded Renrozo.";
            var doorstop = File.ReadAllText(Path.Combine(GameDirectory, "doorstop_config.ini"));
            // Both settings must appear on their own lines, case-insensitive, with either slash
            // style in the target path.
            if (!Regex.IsMatch(doorstop, @"(?im)^\s*enabled\s*=\s*true\s*$") ||
                !Regex.IsMatch(doorstop, @"(?im)^\s*target_assembly\s*=\s*BepInEx[\\/]core[\\/]BepInEx.Preloader.dll\s*$"))
                return "Doorstop is disabled or points to another loader. Repair doorstop_config.ini.";
            return "BepInEx 5 ready";
        } catch (BadImageFormatException) { return "BepInEx.dll is invalid. Repair the loader manually."; }
    }
    public void Apply(ModProfile profile) => Apply(profile, null);
    /// <summary>
    /// Deploys a list's enabled packages and settings into the game. Diagnostics must be error-free
    /// and the game must be either unchanged since the last deployment or exactly as reviewed. The
    /// review is checked again inside Commit after backups are taken.
    /// </summary>
    public void Apply(ModProfile profile, DeploymentReview? overwriteGameWithReviewedList) {
        EnsureStopped();
        var diagnostics = Diagnose(profile).Where(d => d.Error).ToList();
        if (diagnostics.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, diagnostics));
        // A reviewed overwrite must still match what was reviewed; otherwise refuse on any conflict.
        if (overwriteGameWithReviewedList is not null) ValidateDeploymentReview(profile, overwriteGameWithReviewedList);
        else if (ReviewDeployment(profile).HasConflict)
            throw new IOException("Game files differ from the last deployment. Click Play to review the game folder and current manager list before choosing which to keep.");

        // Never let the later list overwrite the active list's customized settings. Store them under their own profile first.
        var active = ManagedProfiles.FirstOrDefault(p => p.Id == State.ActiveProfileId);
        // The live game settings are copied into the active list's directory. Its previous stored
        // config is moved aside to a "Previous settings" folder, and the copy then takes its
        // place.
        if (active is not null) { var target = Path.Combine(ProfileDirectory(active), "config"); var staging = Path.Combine(ProfileDirectory(active), ReadableFolders.Operation(ProfileDirectory(active), "Settings staging")); SafeFiles.CopyTree(Path.Combine(GameDirectory, "BepInEx/config"), staging); if (Directory.Exists(target)) Directory.Move(target, Path.Combine(ProfileDirectory(active), ReadableFolders.Operation(ProfileDirectory(active), "Previous settings"))); Directory.Move(staging, target); }

        var work = SafeFiles.Inside(DataDirectory, "work/" + ReadableFolders.Operation(Path.Combine(DataDirectory, "work"), "Deploy")); Directory.CreateDirectory(work);
        try {
            var plugins = Path.Combine(work, "plugins"); Directory.CreateDirectory(plugins);
            foreach (var mod in profile.Mods.Where(m => m.Enabled)) SafeFiles.CopyTree(PackageDirectory(profile, mod), plugins);
            // The hide-manager setting is forced only in the copy being deployed, not in the
            // list's stored settings.
            var config = Path.Combine(work, "config"); SafeFiles.CopyTree(Path.Combine(ProfileDirectory(profile), "config"), config); SetHideManager(config);
            var newHashes = SafeFiles.Hashes(plugins);
            // The state update runs only after every file is replaced, and Commit rolls everything
            // back if it throws.
            Commit(new Dictionary<string, string>{["BepInEx/plugins"]=plugins,["BepInEx/config"]=config}, () => {
                State.ActiveProfileId = profile.Id; State.DeployedHashes = newHashes; Save();
            }, overwriteGameWithReviewedList is null ? null : () => ValidateDeploymentReview(profile, overwriteGameWithReviewedList));
        } finally { SafeFiles.DeleteTree(work); }
    }
    /// <summary>
    /// Ensures that the [Chainloader] section contains "HideManagerGameObject = true", creating the
    /// file or the section when missing. For example, a section that sets the key to false has that
    /// line replaced, and a section without the key gets it inserted just before the next section
    /// header.
    /// </summary>
    internal static void SetHideManager(string configDirectory) {
        Directory.CreateDirectory(configDirectory); var file = SafeFiles.Inside(configDirectory, "BepInEx.cfg");
        var lines = (File.Exists(file) ? File.ReadAllText(file) : "").Replace("\r\n", "\n").Split('\n').ToList();
        var section = lines.FindIndex(l => l.Trim().Equals("[Chainloader]", StringComparison.OrdinalIgnoreCase));
        if (section < 0) lines.AddRange(["[Chainloader]", "HideManagerGameObject = true"]);
        else { var end = lines.FindIndex(section + 1, l => l.TrimStart().StartsWith('[')); if (end < 0) end = lines.Count;
            // Searches only the lines between the section header and the next header.
            var key = lines.FindIndex(section + 1, end - section - 1, l => l.TrimStart().StartsWith("HideManagerGameObject", StringComparison.OrdinalIgnoreCase) && l.Contains('='));
            if (key < 0) lines.Insert(end, "HideManagerGameObject = true"); else lines[key] = "HideManagerGameObject = true"; }
        // Lines are written back with the platform's line ending, since CRLF was normalized to LF
        // when reading.
        File.WriteAllLines(file, lines);
    }
    /// <summary>
    /// Replaces game-folder entries with payload sources transactionally. Each existing target is
    /// backed up and verified, the journal is written to pending.json, the targets are replaced,
    /// state is saved, and the journal is deleted. Any failure after the journal is written runs
    /// Recover.
    /// </summary>
    private void Commit(Dictionary<string,string> payload, Action saveState, Action? validateSource = null) {
        EnsureStopped();
        var folder = ReadableFolders.Operation(Path.Combine(DataDirectory, "backups"), "Deployment"); var backup = SafeFiles.Inside(DataDirectory, "backups/" + folder); Directory.CreateDirectory(backup);
        // Capture every entry that may be replaced, including a directory containing a reparse point.
        var changes = new List<Change>();
        foreach (var pair in payload) {
            var relative = pair.Key; var target = SafeFiles.Inside(GameDirectory, relative);
            SafeFiles.Files(target).ToArray();   // refuse hidden junctions/symlinks before copying
            // Records whether the target existed before and whether its replacement is a
            // directory, so Recover knows whether to restore or delete it.
            changes.Add(new(relative, File.Exists(target) || Directory.Exists(target), Directory.Exists(pair.Value)));
        }
        // The journal id is the backup folder name, which Recover uses to find the backups.
        var journal = new Journal(folder, changes, File.Exists(StateFile));
        if (journal.HadState) File.Copy(StateFile, Path.Combine(backup, "state.json"));
        for (int i = 0; i < changes.Count; i++) {
            // Backups are named by index so Recover can pair each one with the journal entry in
            // the same position.
            var change = changes[i]; var target = SafeFiles.Inside(GameDirectory, change.Relative); var dest = Path.Combine(backup, i.ToString());
            if (Directory.Exists(target)) {
                var before = SafeFiles.Hashes(target);
                SafeFiles.CopyTree(target, dest);
                var copied = SafeFiles.Hashes(dest);
                var after = SafeFiles.Hashes(target);
                if (before.Count != copied.Count || before.Count != after.Count || before.Any(p =>
                        !copied.TryGetValue(p.Key, out var h) || h != p.Value || !after.TryGetValue(p.Key, out var n) || n != p.Value))
                    throw new IOException("Game files changed during backup. Close Renrozo and other mod tools before retrying.");
            }
            else if (File.Exists(target)) { File.Copy(target, dest); if (!SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(File.ReadAllBytes(dest)))) throw new IOException("Loader backup verification failed."); }
        }
        // Recheck before writing the journal, and only change game files after it is durable.
        EnsureStopped(); validateSource?.Invoke(); Storage.Write(PendingFile, journal);
        try {
            for (int i = 0; i < changes.Count; i++) {
                var change = changes[i]; var target = SafeFiles.Inside(GameDirectory, change.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!); checkpoint?.Invoke("backed-up:" + change.Relative);
                // The old entry is removed whether it was a file or a directory, so the
                // replacement type can differ.
                if (Directory.Exists(target)) SafeFiles.DeleteTree(target); else if (File.Exists(target)) File.Delete(target);
                if (change.Directory) SafeFiles.CopyTree(payload[change.Relative], target); else File.Copy(payload[change.Relative], target);
                checkpoint?.Invoke("deployed:" + change.Relative);
            }
            // state.json is saved before pending.json is deleted. If the process stops in between,
            // the next startup rolls back the game files and state.json together.
            saveState(); checkpoint?.Invoke("state-saved"); File.Delete(PendingFile);
        } catch { Recover(); var restored = File.Exists(StateFile) ? Storage.Read<ManagerState>(StateFile)
                                               : new ManagerState { GameDirectory = GameDirectory };
                  State.ActiveProfileId = restored.ActiveProfileId; State.DeployedHashes = restored.DeployedHashes; throw; }
    }
    /// <summary>
    /// Undoes a journaled commit in reverse order, then restores or removes state.json and finally
    /// deletes the journal. It runs from Commit's failure path and from the constructor when
    /// pending.json exists.
    /// </summary>
    private void Recover() {
        var journal = Storage.Read<Journal>(PendingFile);
        ReadableFolders.Validate(journal.Id);
        var backup = SafeFiles.Inside(DataDirectory, "backups/" + journal.Id);
        for (int i = journal.Changes.Count - 1; i >= 0; i--) {
            var change = journal.Changes[i];
            // Only paths that Commit is given by this class are accepted, so a pending.json naming
            // anything else stops recovery.
            if (change.Relative is not ("BepInEx/plugins" or "BepInEx/config" or "BepInEx/core" or "winhttp.dll" or "doorstop_config.ini" or ".doorstop_version")) throw new InvalidDataException("Unknown recovery target; preserve the backup and inspect manually.");
            var target = SafeFiles.Inside(GameDirectory, change.Relative); var source = Path.Combine(backup, i.ToString());
            // A target is reset when a backup exists to restore, or when it did not exist before
            // and must be removed. A target that existed but has no backup is left untouched.
            if (File.Exists(source) || Directory.Exists(source) || !change.Existed) { if (Directory.Exists(target)) SafeFiles.DeleteTree(target); else if (File.Exists(target)) File.Delete(target);
                if (Directory.Exists(source)) SafeFiles.CopyTree(source,target); else if (File.Exists(source)) File.Copy(source,target); }
        }
        if (journal.HadState) File.Copy(Path.Combine(backup,"state.json"),StateFile,true); else if(File.Exists(StateFile)) File.Delete(StateFile);
        File.Delete(PendingFile);
    }
    /// <summary>
    /// Installs BepInEx 5 only into a folder with no loader files. The files come from the
    /// downloaded archive and are placed through Commit so an interrupted install is rolled back.
    /// </summary>
    public async Task InstallBepInEx(IProgress<string>? progress = null, CancellationToken cancellation = default) {
        // Zip extraction and the replacement continue after this check; never mutate a live game.
        EnsureStopped();
        // An already ready loader makes this a no-op apart from the progress message.
        if (LoaderStatus() == "BepInEx 5 ready") { progress?.Report("Compatible BepInEx 5 is already installed."); return; }
        foreach (var name in new[] {"winhttp.dll","doorstop_config.ini",".doorstop_version","BepInEx/core"}) {
            var path = SafeFiles.Inside(GameDirectory,name); if (File.Exists(path) || Directory.Exists(path)) throw new IOException("Existing loader files found. Automatic setup will not overwrite them: " + name);
        }
        var work = SafeFiles.Inside(DataDirectory,"work/"+ReadableFolders.Operation(Path.Combine(DataDirectory,"work"),"Install")); Directory.CreateDirectory(work);
        try {
            progress?.Report("Downloading official BepInEx 5.4.23.5 Windows x64…");
            var zip = Path.Combine(work,"bepinex.zip"); await BepInExDownload.Fetch(zip, cancellation);
            progress?.Report("SHA-256 verified. Installing loader…");
            var unpack = Path.Combine(work,"unpacked"); SafeFiles.Extract(zip,unpack);
            var sources = new Dictionary<string,string> { ["winhttp.dll"]=SafeFiles.Inside(unpack,"winhttp.dll"), ["doorstop_config.ini"]=SafeFiles.Inside(unpack,"doorstop_config.ini"), [".doorstop_version"]=SafeFiles.Inside(unpack,".doorstop_version"), ["BepInEx/core"]=SafeFiles.Inside(unpack,"BepInEx/core") };
            // The extracted archive's core assembly must report major version 5 before anything is
            // committed.
            if (AssemblyName.GetAssemblyName(Path.Combine(unpack,"BepInEx/core/BepInEx.dll")).Version?.Major != 5) throw new InvalidDataException("Archive does not contain BepInEx 5.");
            // Checked again because loader files could have been created during the download.
            foreach (var path in sources.Keys) { var target = SafeFiles.Inside(GameDirectory,path); if (File.Exists(target) || Directory.Exists(target)) throw new IOException("Loader files appeared during download; refusing to overwrite: " + path); }
            // Passing Save means the state file is written as part of the same commit.
            Commit(sources, Save); progress?.Report("BepInEx installed. Use Play Renrozo to deploy enabled mods and launch.");
        } finally { SafeFiles.DeleteTree(work); }
    }
    /// <summary>
    /// Releases only the game-folder lease; State is not saved here.
    /// </summary>
    public void Dispose() => sessionLock.Dispose();
    /// <summary>
    /// One journal entry: the game-relative target, whether it existed before, and whether its
    /// replacement is a directory.
    /// </summary>
    private sealed record Change(string Relative, bool Existed, bool Directory);
    /// <summary>
    /// Contents of pending.json: the backup folder id, the changes in commit order, and whether a
    /// state.json existed to back up.
    /// </summary>
    private sealed record Journal(string Id, List<Change> Changes, bool HadState);
}
