/*
 * Reads BepInEx plugin metadata from DLLs without loading them, checks it against rules for the
 * Renrozo game, and keeps the manager's own data in a folder beside the executable.
 * PluginScanner.Scan turns files into a ScanResult of PluginInfo records plus diagnostics for
 * unreadable files, and Validate adds duplicate, version, process, dependency, conflict and cycle
 * diagnostics to a copy of that list. PortableStorage maps each game directory to a per-game data
 * folder marked by an installation.json record and remembers the last directory in settings.json,
 * writing both as JSON through Storage. ManagerLease holds a named mutex keyed by the same path
 * hash, so two managers cannot work on one directory at once.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Renrozo.ModManager;

internal static class Storage
{
    internal static readonly System.Text.Json.JsonSerializerOptions
        Json = new() { WriteIndented = true };

    /// <summary>
    /// The value is written to a sibling .tmp file first and then moved over the target with
    /// overwrite, so a failed serialization or write leaves any previous file in place.
    /// </summary>
    internal static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, true);
    }

    /// <summary>
    /// A file whose JSON deserializes to null, such as the literal null, is rejected with
    /// InvalidDataException instead of being returned.
    /// </summary>
    internal static T Read<T>(string path)
    {
        var value = System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        return value ?? throw new InvalidDataException("Invalid state: " + path);
    }
}

/// <summary>Inspects plugin assemblies without executing plugin code.</summary>
public static class PluginScanner
{
    /// <summary>
    /// Passed to DecodeValue to turn attribute argument types into plain strings such as
    /// "System.String[]".
    /// </summary>
    private sealed class AttributeTypes
        : ICustomAttributeTypeProvider<string>, ISZArrayTypeProvider<string>
    {
        public string GetPrimitiveType(PrimitiveTypeCode typeCode)
            => typeCode.ToString();
        public string GetSystemType() => "System.Type";
        public bool IsSystemType(string type) => type == "System.Type";
        public string GetSZArrayType(string elementType) => elementType + "[]";
        public string GetTypeFromDefinition(
            MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind)
            => TypeName(reader, handle);
        public string GetTypeFromReference(
            MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
            => TypeName(reader, handle);
        public string GetTypeFromSerializedName(string name) => name;
        /// <summary>
        /// Every enum argument is decoded as an Int32, which is what lets Scan cast the
        /// BepInDependency flags argument to int.
        /// </summary>
        public PrimitiveTypeCode GetUnderlyingEnumType(string type)
            => PrimitiveTypeCode.Int32;
    }

    /// <summary>
    /// Builds "Namespace.Name" for type references and definitions; any other handle kind yields an
    /// empty string, which matches no BepInEx attribute name.
    /// </summary>
    private static string TypeName(MetadataReader reader, EntityHandle handle) => handle.Kind switch
    {
        HandleKind.TypeReference => reader.GetString(reader.GetTypeReference((TypeReferenceHandle)handle).Namespace) + "." +
                                    reader.GetString(reader.GetTypeReference((TypeReferenceHandle)handle).Name),
        HandleKind.TypeDefinition => reader.GetString(reader.GetTypeDefinition((TypeDefinitionHandle)handle).Namespace) + "." +
                                     reader.GetString(reader.GetTypeDefinition((TypeDefinitionHandle)handle).Name),
        _ => ""
    };

    /// <summary>
    /// A null argument, such as an omitted string, becomes an empty string.
    /// </summary>
    internal static string Value(CustomAttributeValue<string> value, int index)
        => value.FixedArguments[index].Value?.ToString() ?? "";

    /// <summary>
    /// Reads the BepInEx attributes of every .dll from its metadata; files without .NET metadata
    /// are skipped and unreadable ones reported.
    /// </summary>
    public static ScanResult Scan(IEnumerable<string> files)
    {
        var result = new ScanResult([], []);
        foreach (var file in files.Where(f => Path.GetExtension(f).Equals(".dll", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // PEReader disposes the file stream with itself, and only headers and metadata are
                // read, so no plugin code runs.
                using var pe = new PEReader(File.OpenRead(file));
                // Native DLLs without .NET metadata are skipped without a diagnostic.
                if (!pe.HasMetadata) continue;
                var reader = pe.GetMetadataReader();
                foreach (var handle in reader.TypeDefinitions)
                {
                    // An attribute's type is found from its constructor: a MemberReference points
                    // at its parent type, and a MethodDefinition at its declaring type.
                    var attributes = reader.GetTypeDefinition(handle).GetCustomAttributes().Select(reader.GetCustomAttribute)
                        .Select(a => (Type: TypeName(reader, a.Constructor.Kind == HandleKind.MemberReference
                                ? reader.GetMemberReference((MemberReferenceHandle)a.Constructor).Parent
                                : reader.GetMethodDefinition((MethodDefinitionHandle)a.Constructor).GetDeclaringType()),
                            Attribute: a)).ToList();
                    // Only BepInEx attributes are decoded, so other attributes' arguments cannot fail the scan.
                    var values = (string type) => attributes.Where(a => a.Type == "BepInEx." + type)
                        .Select(a => a.Attribute.DecodeValue(new AttributeTypes())).ToList();
                    // Each BepInPlugin on a type yields one PluginInfo from arguments 0 to 2, and
                    // every plugin on that type shares the type's dependency, incompatibility and
                    // process lists. A string second dependency argument is a minimum version and
                    // makes the dependency required; otherwise the int flags decide, so flags 1
                    // gives 1 & 2 = 0 and stays required, while flags 2 is optional. Plugins added
                    // from a file before a read error stay in the result.
                    foreach (var plugin in values("BepInPlugin"))
                        result.Plugins.Add(new(Value(plugin, 0), Value(plugin, 1), Value(plugin, 2), file,
                            values("BepInDependency").Select(d => d.FixedArguments.Length > 1 && d.FixedArguments[1].Value is string minimum
                                ? new Dependency(Value(d, 0), minimum, true)
                                : new Dependency(Value(d, 0), null, d.FixedArguments.Length < 2 || ((int)d.FixedArguments[1].Value! & 2) == 0)).ToList(),
                            values("BepInIncompatibility").Select(i => Value(i, 0)).ToList(),
                            values("BepInProcess").Select(p => Value(p, 0)).ToList()));
                }
            }
            catch (Exception error) when (error is BadImageFormatException or IOException or UnauthorizedAccessException or InvalidOperationException)
            { result.Diagnostics.Add(new(true, Path.GetFileName(file) + " could not be read as a plugin: " + error.Message)); }
        }
        return result;
    }

    /// <summary>Applies game-specific safety rules to scanned plugin metadata.</summary>
    public static List<Diagnostic> Validate(ScanResult scan)
    {
        // The scan diagnostics are copied, so the returned list can grow without changing the
        // ScanResult.
        var diagnostics = new List<Diagnostic>(scan.Diagnostics);
        // GUIDs are grouped case-insensitively, so "a.b" and "A.B" count as duplicates and satisfy
        // each other's dependencies.
        var groups = scan.Plugins.GroupBy(p => p.Guid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (var duplicate in groups.Values.Where(g => g.Count > 1))
            diagnostics.Add(new(true, "Duplicate plugin GUID " + duplicate[0].Guid + ": " +
                string.Join(", ", duplicate.Select(p => p.Name))));
        foreach (var plugin in scan.Plugins)
        {
            // Version.TryParse needs at least major.minor, so "1.0" passes and "1" is reported.
            if (!Version.TryParse(plugin.Version, out _))
                diagnostics.Add(new(true,
                    plugin.Name + ": invalid plugin version " + plugin.Version + "."));
            // An empty process list means any process; otherwise one entry must be named Renrozo,
            // with or without an extension, so "Renrozo.exe" passes.
            if (plugin.Processes.Count > 0 && !plugin.Processes.Any(p =>
                    Path.GetFileNameWithoutExtension(p).Equals("Renrozo",
                        StringComparison.OrdinalIgnoreCase)))
                diagnostics.Add(new(true,
                    plugin.Name + " targets another game process."));
            foreach (var dependency in plugin.Dependencies)
            {
                // A required dependency that is absent is an error, and an optional one only a
                // notice.
                if (!groups.TryGetValue(dependency.Guid, out var candidates))
                {
                    diagnostics.Add(new(dependency.Required,
                        $"{plugin.Name}: {(dependency.Required ? "missing dependency" : "optional dependency absent")} {dependency.Guid}{(dependency.MinimumVersion is null ? "" : " >= " + dependency.MinimumVersion)}."));
                    continue;
                }
                // Only the first scanned plugin with the GUID is compared, and an unparseable
                // minimum or actual version counts as too old.
                if (dependency.MinimumVersion is { } minimum &&
                    (!Version.TryParse(minimum, out var requiredVersion) ||
                     !Version.TryParse(candidates[0].Version, out var actualVersion) ||
                     actualVersion < requiredVersion))
                    diagnostics.Add(new(dependency.Required,
                        $"{plugin.Name} needs {dependency.Guid} >= {minimum}; found {candidates[0].Version}."));
            }
            foreach (var conflict in plugin.Incompatibilities.Where(groups.ContainsKey))
                diagnostics.Add(new(true, plugin.Name + " conflicts with " + conflict + "."));
        }
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Depth-first search: an id met again while still in visiting closes a cycle, ids in done
        // were already cleared, and GUIDs not installed end the path. Only required dependencies
        // are followed. For A requiring B and B requiring A, Cycle(A) marks A, Cycle(B) marks B,
        // and Cycle(A) then finds A in visiting.
        bool Cycle(string id)
        {
            if (visiting.Contains(id)) return true;
            if (done.Contains(id) || !groups.TryGetValue(id, out var candidates)) return false;
            visiting.Add(id);
            foreach (var dependency in candidates[0].Dependencies.Where(d => d.Required))
                if (Cycle(dependency.Guid)) return true;
            visiting.Remove(id); done.Add(id); return false;
        }
        // Any stops at the first cycle, so several cycles still give one error.
        if (groups.Keys.Any(Cycle))
            diagnostics.Add(new(true, "Required dependencies contain a cycle."));
        return diagnostics;
    }
}

public sealed record PluginInfo(string Guid, string Name, string Version, string File,
    List<Dependency> Dependencies, List<string> Incompatibilities, List<string> Processes);

public sealed record ScanResult(List<PluginInfo> Plugins, List<Diagnostic> Diagnostics);
/// <summary>
/// Error separates blocking problems from notices; the prefix makes them easy to tell apart in text
/// output.
/// </summary>
public sealed record Diagnostic(bool Error, string Message)
{ public override string ToString() => (Error ? "ERROR  " : "NOTICE  ") + Message; }

/// <summary>Manager settings independent of a particular game installation.</summary>
public sealed class ManagerPreferences
{
    /// <summary>
    /// LastGameDirectory rejects any other value, and a new object always carries 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string? LastGameDirectory { get; set; }
}

/// <summary>Stores manager data only beside the executable; no AppData fallback.</summary>
public sealed class PortableStorage
{
    public string ExecutableDirectory { get; }
    public string RootDirectory { get; }
    public string PreferencesFile => Path.Combine(RootDirectory, "settings.json");

    public PortableStorage(string executableDirectory)
    {
        ExecutableDirectory = Path.GetFullPath(executableDirectory);
        RootDirectory = SafeFiles.Inside(ExecutableDirectory, "RenrozoModManagerData");
    }

    /// <summary>
    /// Full path with trailing separators trimmed, uppercased and hashed with SHA-256 to 64
    /// lowercase hex digits, so "C:\Games\Renrozo\" and "c:\games\renrozo" get one identity.
    /// </summary>
    internal static string Identity(string path)
    {
        var normalized = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized.ToUpperInvariant()))).ToLowerInvariant();
    }

    public string GameDataDirectory(string gameDirectory)
    {
        var games = SafeFiles.Inside(RootDirectory, "games");
        // An existing folder is reused when its installation.json names the same game directory by
        // identity; a malformed record makes Storage.Read throw. Nothing is created here.
        foreach (var candidate in Directory.Exists(games) ? Directory.GetDirectories(games) : [])
        {
            var record = SafeFiles.Inside(candidate, "installation.json");
            if (File.Exists(record) && Identity(Storage.Read<Installation>(record).GameDirectory) == Identity(gameDirectory))
                return candidate;
        }
        // With no match, a new folder name is derived from the game directory's last path segment.
        var label = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDirectory)));
        return SafeFiles.Inside(games, ReadableFolders.Available(games, label));
    }

    public string? LastGameDirectory()
    {
        SafeFiles.NoLinks(PreferencesFile);
        if (!File.Exists(PreferencesFile)) return null;
        var preferences = Storage.Read<ManagerPreferences>(PreferencesFile);
        // An unknown schema stops here rather than being read as version 1.
        if (preferences.SchemaVersion != 1)
            throw new InvalidDataException("Unsupported manager settings version. Preserve settings.json and inspect it before continuing.");
        return preferences.LastGameDirectory;
    }

    public void RememberGameDirectory(string path)
    {
        path = path.Trim();
        SafeFiles.NoLinks(PreferencesFile);
        // Writing is skipped when the trimmed path is already stored. If the existing file has an
        // unsupported schema, LastGameDirectory throws here, so that file is never overwritten.
        if (File.Exists(PreferencesFile) && LastGameDirectory() == path) return;
        try { Storage.Write(PreferencesFile, new ManagerPreferences { LastGameDirectory = path }); }
        catch (UnauthorizedAccessException error)
        { throw new IOException("The manager folder is not writable. Move the executable and RenrozoModManagerData to a writable folder; no AppData fallback is used.", error); }
    }

    internal string PrepareGameData(string gameDirectory)
    {
        var data = GameDataDirectory(gameDirectory);
        Directory.CreateDirectory(data);
        var record = SafeFiles.Inside(data, "installation.json");
        // The record is written only once, holding the full path, and is what lets
        // GameDataDirectory find this folder later.
        if (!File.Exists(record))
            Storage.Write(record, new Installation(Path.GetFullPath(gameDirectory)));
        return data;
    }

    private sealed record Installation(string GameDirectory);
}

/// <summary>
/// A mutex must be released by the thread that acquired it, so a dedicated background thread
/// acquires, holds and releases it while the caller waits on two events.
/// </summary>
internal sealed class ManagerLease : IDisposable
{
    private readonly Thread thread;
    private Exception? error;
    private bool disposed;
    private readonly ManualResetEventSlim ready = new(false), release = new(false);

    private ManagerLease(string name)
    {
        thread = new Thread(() =>
        {
            bool owned = false;
            try
            {
                using var mutex = new Mutex(false, name);
                // WaitOne(0) never blocks; a mutex abandoned by a dead owner is taken over as
                // owned.
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                    throw new IOException("Another manager is using this game or save directory. Close that session before continuing.");
                // ready is set both on success and in finally, so the constructor never waits
                // forever; release holds the mutex until Dispose.
                ready.Set(); release.Wait(); mutex.ReleaseMutex();
            }
            catch (Exception failure) { error = failure; }
            finally { ready.Set(); }
        })
        { IsBackground = true, Name = "Renrozo manager lease" };
        thread.Start();
        ready.Wait();
        // On failure the thread has already finished, so it is joined and the events disposed
        // before the error is rethrown.
        if (error is not null)
        { thread.Join(); ready.Dispose(); release.Dispose(); throw new IOException(error.Message, error); }
    }

    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, and the identity hash makes paths
    /// that differ only in case or trailing separator share one lock.
    /// </summary>
    internal static IDisposable Acquire(string scope, string path)
        => new ManagerLease("Local\\RenrozoModManager-" + scope + "-" + PortableStorage.Identity(path));

    public void Dispose()
    {
        if (disposed) return;
        // A second Dispose does nothing; the first releases the mutex on its own thread and waits
        // for that thread to end.
        disposed = true; release.Set(); thread.Join(); ready.Dispose(); release.Dispose();
    }
}
