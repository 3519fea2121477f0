/*
 * Keeps hashed snapshots of the game's live save folder under a separate data directory, groups
 * them into named save sets, and swaps the live folder between them. Operations that touch live
 * files call Ready, which refuses to run while a journal is pending, and most hold the lease from
 * Lock. A restore first captures the live files as a rescue snapshot. It then writes a journal
 * with that rescue id and the prior state, replaces the live files, and deletes the journal only
 * after the new state is saved. If a journal survives a crash, the constructor runs Recover to put
 * back the rescue snapshot and the prior state.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Renrozo.ModManager;

public sealed class SaveManager
{
    /// <summary>
    /// Optional hook called with restore stage names: "backup-ready", "live-cleared",
    /// "copied:&lt;name&gt;" and "state-saved". An exception thrown from it inside the restore is
    /// caught there and triggers Recover.
    /// </summary>
    private readonly Action<string>? checkpoint;
    public static string DefaultSaveDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData/LocalLow/Kasur Games/Renrozo");
    public string SaveDirectory { get; }
    public string DataDirectory { get; }
    public SaveManagerState State { get; private set; }
    private string StateFile => Path.Combine(DataDirectory, "state.json");
    private string PendingFile => Path.Combine(DataDirectory, "pending.json");
    /// <summary>
    /// Both paths are made absolute before the overlap check, so relative or differently written
    /// paths compare in full form. A journal left from an interrupted restore is recovered under
    /// the lock before the manager can be used.
    /// </summary>
    public SaveManager(string dataDirectory, string? saveDirectory = null, Action<string>? transactionCheckpoint = null)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
        SaveDirectory = Path.GetFullPath(saveDirectory ?? DefaultSaveDirectory);
        SafeFiles.NoLinks(DataDirectory);
        SafeFiles.NoLinks(SaveDirectory);
        // Equal folders, or either folder nested in the other, are rejected. For example, data in
        // C:\Saves\Mgr with saves in C:\Saves starts with "C:\Saves\" and throws, while the
        // appended separator keeps C:\Saves2 from matching C:\Saves.
        if (DataDirectory.StartsWith(SaveDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            SaveDirectory.StartsWith(DataDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            DataDirectory.Equals(SaveDirectory, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Save storage and live saves must be separate folders.");
        Directory.CreateDirectory(DataDirectory);
        checkpoint = transactionCheckpoint;
        State = File.Exists(StateFile) ? Storage.Read<SaveManagerState>(StateFile) : new() { SaveDirectory = SaveDirectory };
        ValidateState(State);
        if (File.Exists(PendingFile)) using (Lock()) Recover();
    }
    /// <summary>
    /// Also applied to the journal's previous state before Recover adopts it. Set ids must be
    /// 32-digit GUIDs in "N" form, and an active id, if present, must name a listed set.
    /// </summary>
    private void ValidateState(SaveManagerState state)
    {
        if (state.SchemaVersion != 1 || !state.SaveDirectory.Equals(SaveDirectory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Save manager data belongs to another save directory or schema.");
        foreach (var set in state.Sets)
        {
            CheckId(set.Id); ReadableFolders.Validate(set.SnapshotId);
        }
        if (state.ActiveSetId is not null && !state.Sets.Any(s => s.Id == state.ActiveSetId))
            throw new InvalidDataException("Active save set was not found.");
    }
    /// <summary>
    /// The lease is keyed on the save folder. If creating that folder fails, the lease is released
    /// before rethrowing so it is not held; callers dispose the returned lease.
    /// </summary>
    private IDisposable Lock()
    {
        ProfileManager.EnsureStopped();
        SafeFiles.NoLinks(SaveDirectory);
        var lease = ManagerLease.Acquire("saves", SaveDirectory); try { Directory.CreateDirectory(SaveDirectory); return lease; } catch { lease.Dispose(); throw; }
    }
    /// <summary>
    /// Recovery runs only in the constructor, so while a journal exists every guarded operation
    /// fails until a new manager is created.
    /// </summary>
    private void Ready()
    {
        if (File.Exists(PendingFile)) throw new IOException("A save recovery is pending. Reconnect the manager before continuing.");
    }
    private static void CheckId(string id) { if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid save identity."); }
    private void Save() => Storage.Write(StateFile, State);
    /// <summary>
    /// A single stem without dots, one of four extensions, and optional trailing digits, ignoring
    /// case. "slot_1.save3" and "cn.sv" match; "a.b.save" and "notes.txt" do not.
    /// </summary>
    public static bool IsSaveFile(string name) => Regex.IsMatch(name, @"^[a-z0-9_-]+\.(sv|save|ng|ran)[0-9]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only top-level files are listed, sorted. A missing folder gives an empty array rather than
    /// an error.
    /// </summary>
    public static string[] GameFiles(string directory)
    {
        SafeFiles.NoLinks(directory);
        if (!Directory.Exists(directory)) return Array.Empty<string>();
        var files = Directory.EnumerateFiles(directory).Where(f => IsSaveFile(Path.GetFileName(f))).Order().ToArray();
        foreach (var file in files) SafeFiles.NoLinks(file);
        return files;
    }
    /// <summary>
    /// Maps each save file name, case-insensitively, to its hex SHA-256.
    /// </summary>
    private static Dictionary<string, string> GameHashes(string directory)
    {
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in GameFiles(directory)) using (var stream = File.OpenRead(file)) hashes.Add(Path.GetFileName(file), Convert.ToHexString(SHA256.HashData(stream)));
        return hashes;
    }
    /// <summary>
    /// Equal counts plus every key of a found in b with an equal hash means neither side has extra,
    /// missing or changed files.
    /// </summary>
    private static bool Same(Dictionary<string, string> a, Dictionary<string, string> b) => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var h) && h == p.Value);
    private string SnapshotDirectory(string id) { ReadableFolders.Validate(id); return SafeFiles.Inside(DataDirectory, "snapshots/" + id); }
    /// <summary>
    /// The manifest id must match its folder name, and every hashed name must be a bare save
    /// filename. This keeps later copies that use those names inside the snapshot and live folders.
    /// </summary>
    public SaveSnapshot ReadSnapshot(string id)
    {
        var snapshot = Storage.Read<SaveSnapshot>(SafeFiles.Inside(SnapshotDirectory(id), "manifest.json"));
        if (snapshot.Id != id || snapshot.SchemaVersion != 1) throw new InvalidDataException("Invalid save backup manifest.");
        foreach (var name in snapshot.Hashes.Keys) if (!IsSaveFile(name) || Path.GetFileName(name) != name) throw new InvalidDataException("Backup contains an unsupported save filename.");
        return snapshot;
    }
    /// <summary>
    /// Lists non-archived snapshots newest first; one unreadable snapshot folder makes the whole
    /// listing throw.
    /// </summary>
    public List<SaveSnapshot> Snapshots() => !Directory.Exists(Path.Combine(DataDirectory, "snapshots")) ? new()
        : Directory.GetDirectories(Path.Combine(DataDirectory, "snapshots")).Select(d => ReadSnapshot(Path.GetFileName(d))).Where(s => !s.Archived).OrderByDescending(s => s.CreatedUtc).ToList();
    public void Verify(SaveSnapshot snapshot)
    {
        var actual = SafeFiles.Hashes(Path.Combine(SnapshotDirectory(snapshot.Id), "files"));
        if (!Same(snapshot.Hashes, actual)) throw new InvalidDataException("Save backup is damaged or changed. Nothing was restored.");
    }
    /// <summary>
    /// The source is hashed before and after copying, and the copies are hashed too. All three must
    /// agree, which catches files changed mid-copy. The finished work folder is moved into
    /// snapshots in one step, and the finally block deletes whatever remains of it on failure.
    /// </summary>
    private SaveSnapshot Capture(string name, string? profileName = null, string? source = null)
    {
        source ??= SaveDirectory;
        var snapshot = new SaveSnapshot { Name = ValidName(name), ProfileName = profileName, Id = ReadableFolders.Operation(Path.Combine(DataDirectory, "snapshots"), name) };
        var work = SafeFiles.Inside(DataDirectory, "work/" + snapshot.Id); Directory.CreateDirectory(Path.Combine(work, "files"));
        try
        {
            var before = GameHashes(source); foreach (var file in GameFiles(source)) File.Copy(file, SafeFiles.Inside(Path.Combine(work, "files"), Path.GetFileName(file)));
            snapshot.Hashes = SafeFiles.Hashes(Path.Combine(work, "files"));
            if (!Same(before, snapshot.Hashes) || !Same(before, GameHashes(source)))
                throw new IOException("Save files changed during backup. Close Renrozo and wait for other save/sync tools to finish.");
            Storage.Write(Path.Combine(work, "manifest.json"), snapshot);
            Directory.CreateDirectory(Path.Combine(DataDirectory, "snapshots")); Directory.Move(work, SnapshotDirectory(snapshot.Id)); return snapshot;
        }
        finally { SafeFiles.DeleteTree(work); }
    }
    /// <summary>
    /// Trims first, so a name made only of spaces fails as empty.
    /// </summary>
    private static string ValidName(string name) { name = name.Trim(); if (name.Length is > 100 or 0) throw new ArgumentException("Use a save name of 1–100 characters."); return name; }
    /// <summary>A name made from a prefix and a valid name is cut to the 100-character limit.</summary>
    private static string Prefixed(string prefix, string name) { name = prefix + name; return name.Length > 100 ? name.Substring(0, 100) : name; }
    /// <summary>
    /// When a set is active, its snapshot pointer advances to this backup, so reactivating the set
    /// later returns to these files.
    /// </summary>
    public SaveSnapshot Backup(string name, string? profileName = null)
    {
        Ready(); using var _ = Lock(); var snapshot = Capture(name, profileName); var set = State.Sets.FirstOrDefault(s => s.Id == State.ActiveSetId); if (set is not null) { set.SnapshotId = snapshot.Id; Save(); } return snapshot;
    }
    /// <summary>
    /// Names are unique ignoring case. With fromCurrent false, an empty staging folder is captured,
    /// so the new set starts with no save files.
    /// </summary>
    public SavedGameSet CreateSet(string name, bool fromCurrent)
    {
        Ready(); using var _ = Lock(); name = ValidName(name); if (State.Sets.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("A save set with this name already exists.");
        string? stage = null;
        try
        {
            if (!fromCurrent) { stage = SafeFiles.Inside(DataDirectory, "work/" + ReadableFolders.Operation(Path.Combine(DataDirectory, "work"), "Save staging")); Directory.CreateDirectory(stage); }
            var snapshot = Capture(name, source: fromCurrent ? SaveDirectory : stage);
            var set = new SavedGameSet { Name = name, SnapshotId = snapshot.Id }; State.Sets.Add(set); Save(); return set;
        }
        finally { if (stage is not null) SafeFiles.DeleteTree(stage); }
    }
    /// <summary>
    /// The set itself is excluded from the duplicate check, so changing only the letter case of its
    /// own name is allowed.
    /// </summary>
    public void RenameSet(SavedGameSet set, string name)
    {
        Ready(); name = ValidName(name); if (State.Sets.Any(s => s.Id != set.Id && s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("A save set with this name already exists."); set.Name = name; Save();
    }
    /// <summary>
    /// Only the set record is removed; its snapshot folder stays on disk.
    /// </summary>
    public void ArchiveSet(SavedGameSet set)
    {
        Ready(); if (set.Id == State.ActiveSetId) throw new IOException("Switch to another save set before archiving the active set."); State.Sets.Remove(set); Save();
    }
    /// <summary>
    /// Activating the already active set returns without touching any files.
    /// </summary>
    public void Activate(SavedGameSet set)
    {
        Ready(); using var _ = Lock(); if (!State.Sets.Contains(set)) throw new ArgumentException("Select an existing save set."); if (State.ActiveSetId == set.Id) return; RestoreCore(ReadSnapshot(set.SnapshotId), set.Id);
    }
    /// <summary>
    /// Keeps the current active set, which afterwards points at the restored snapshot.
    /// </summary>
    public void Restore(SaveSnapshot snapshot) { Ready(); using var _ = Lock(); RestoreCore(ReadSnapshot(snapshot.Id), State.ActiveSetId); }
    private void RestoreCore(SaveSnapshot target, string? activeSet)
    {
        // Checked first, so a damaged target aborts before any file or state changes.
        Verify(target);
        // Saves and rereads the state from disk, giving a separate copy that later in-memory edits
        // cannot alter. The journal keeps this copy for rollback.
        var before = Storage.Read<SaveManagerState>(WriteCurrentState());
        var rescue = Capture(Prefixed("Before restoring ", target.Name));
        // The outgoing active set is repointed at the rescue snapshot, so its latest live files
        // stay reachable after the switch.
        var activeRecord = State.Sets.FirstOrDefault(s => s.Id == State.ActiveSetId); if (activeRecord is not null) activeRecord.SnapshotId = rescue.Id;
        // Written only once the rescue snapshot exists and before live files change. From here on,
        // a crash leaves a journal that Recover replays.
        Storage.Write(PendingFile, new SaveJournal(rescue.Id, before));
        try
        {
            checkpoint?.Invoke("backup-ready");
            Replace(target);
            State.ActiveSetId = activeSet;
            var record = State.Sets.FirstOrDefault(s => s.Id == activeSet);
            if (record is not null) record.SnapshotId = target.Id;
            Save();
            checkpoint?.Invoke("state-saved");
            // Removed last, so the journal disappears only after the new state is on disk.
            File.Delete(PendingFile);
        }
        catch { Recover(); throw; }
    }
    private string WriteCurrentState() { Save(); return StateFile; }
    /// <summary>
    /// Deletes only matching save files, leaving other files in the live folder alone. It then
    /// rehashes the live folder against the manifest. Recover passes notify false so no hooks fire
    /// during rollback.
    /// </summary>
    private void Replace(SaveSnapshot snapshot, bool notify = true)
    {
        Verify(snapshot);
        foreach (var file in GameFiles(SaveDirectory)) File.Delete(file);
        if (notify) checkpoint?.Invoke("live-cleared");
        foreach (var name in snapshot.Hashes.Keys)
        {
            File.Copy(SafeFiles.Inside(Path.Combine(SnapshotDirectory(snapshot.Id), "files"), name), SafeFiles.Inside(SaveDirectory, name));
            if (notify) checkpoint?.Invoke("copied:" + name);
        }
        if (!Same(snapshot.Hashes, GameHashes(SaveDirectory))) throw new IOException("Restored save files did not pass hash verification.");
    }
    private void Recover()
    {
        // Validates the journal state, verifies and copies back the rescue snapshot, and writes
        // the prior state to disk before adopting it. The journal is deleted last, so an
        // interrupted recovery can run again.
        var journal = Storage.Read<SaveJournal>(PendingFile); ValidateState(journal.PreviousState); var snapshot = ReadSnapshot(journal.BackupId); Verify(snapshot); Replace(snapshot, false); Storage.Write(StateFile, journal.PreviousState); State = journal.PreviousState; File.Delete(PendingFile);
    }
    /// <summary>
    /// The manifest is reread and verified, so a stale snapshot object cannot export unchecked
    /// files. CreateNew fails if the destination already exists. The zip holds "manifest.json" plus
    /// "files/&lt;name&gt;", the layout Import expects.
    /// </summary>
    public void Export(SaveSnapshot snapshot, string destination)
    {
        Ready();
        snapshot = ReadSnapshot(snapshot.Id); Verify(snapshot);
        SafeFiles.NoLinks(destination);
        using var file = new FileStream(destination, FileMode.CreateNew); using var archive = new ZipArchive(file, ZipArchiveMode.Create);
        var source = SnapshotDirectory(snapshot.Id);
        archive.CreateEntryFromFile(Path.Combine(source, "manifest.json"), "manifest.json");
        foreach (var name in snapshot.Hashes.Keys) archive.CreateEntryFromFile(SafeFiles.Inside(Path.Combine(source, "files"), name), "files/" + name);
    }
    /// <summary>
    /// Extracted files must match the manifest hashes, and the total count must equal the hash
    /// count plus one for the manifest; for example, three saves need exactly four files. Capture
    /// then gives the import a fresh id and a prefixed name.
    /// </summary>
    public SaveSnapshot Import(string archive)
    {
        Ready(); var stage = SafeFiles.Inside(DataDirectory, "work/" + ReadableFolders.Operation(Path.Combine(DataDirectory, "work"), "Save staging")); Directory.CreateDirectory(stage);
        try
        {
            SafeFiles.Extract(archive, stage);
            var snapshot = Storage.Read<SaveSnapshot>(SafeFiles.Inside(stage, "manifest.json"));
            if (snapshot.SchemaVersion != 1 || snapshot.Hashes.Keys.Any(n => !IsSaveFile(n) || Path.GetFileName(n) != n)) throw new InvalidDataException("Unsupported save archive manifest.");
            var files = Path.Combine(stage, "files"); if (!Same(snapshot.Hashes, SafeFiles.Hashes(files))) throw new InvalidDataException("Imported save hashes do not match the manifest.");
            if (SafeFiles.Files(stage).Count() != snapshot.Hashes.Count + 1) throw new InvalidDataException("Save archive contains unexpected files.");
            return Capture(Prefixed("Imported ", snapshot.Name), snapshot.ProfileName, files);
        }
        finally { SafeFiles.DeleteTree(stage); }
    }
    /// <summary>
    /// Slot numbers come from ".saveN" suffixes. For example, "a.save2" is slot 2, labelled with
    /// item 2 of cn.sv and cl.sv, or with "Character" and no level when those lists are shorter.
    /// </summary>
    public string DescribeLive()
    {
        var files = GameFiles(SaveDirectory);
        var slots = files.Select(f => Regex.Match(Path.GetFileName(f), @"\.save([0-9]+)$", RegexOptions.IgnoreCase))
            .Where(m => m.Success).Select(m => int.TryParse(m.Groups[1].Value, out var i) ? i : -1).Where(i => i >= 0).Order().ToArray();
        var names = ReadItems("cn.sv"); var levels = ReadItems("cl.sv");
        var current = State.Sets.FirstOrDefault(s => s.Id == State.ActiveSetId)?.Name ?? "Shared saves (unmanaged)";
        return $"Live set: {current}  ·  {files.Length} save files\n" +
            (slots.Length == 0 ? "No character save slots found." :
            string.Join("\n", slots.Select(i => $"Slot {i}: {(i < names.Length ? names[i] : "Character")}  {(i < levels.Length ? "· Level " + levels[i] : "")}")));
    }
    /// <summary>
    /// Files over 1 MiB are skipped. A missing file, bad JSON, a missing "Items" property or a
    /// non-array value each yield an empty array rather than an error.
    /// </summary>
    private string[] ReadItems(string name)
    {
        try
        {
            var path = SafeFiles.Inside(SaveDirectory, name);
            if (!File.Exists(path) || new FileInfo(path).Length > 1_048_576) return Array.Empty<string>();
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            return json.RootElement.GetProperty("Items").EnumerateArray().Select(e => e.ToString()).ToArray();
        }
        catch (Exception e) when (e is JsonException or IOException or InvalidOperationException or KeyNotFoundException)
        { return Array.Empty<string>(); }
    }
    /// <summary>
    /// Journal contents: the rescue snapshot to copy back and the state to reinstate.
    /// </summary>
    private sealed record SaveJournal(string BackupId, SaveManagerState PreviousState);
}
