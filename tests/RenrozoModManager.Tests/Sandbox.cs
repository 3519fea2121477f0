/*
 * Builds a throwaway layout for tests: a game folder with Renrozo.exe, its managed data and
 * optionally the loader files, plus an empty manager folder beside it. Plugin emits a small
 * assembly carrying BepInEx attributes, and Zip packs files into an archive. Dispose deletes the
 * whole root.
 */
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;

namespace Renrozo.ModManager.Tests;

/// <summary>
/// A temporary game folder with a ready stand-in loader, a manager folder beside it, and plugin
/// DLLs built with the stand-in's attributes.
/// </summary>
public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps parallel tests from sharing folders.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "renrozo-" + Guid.NewGuid().ToString("N"));
    public string Game => Path.Combine(Root, "Game");
    public string ExecutableDirectory => Path.Combine(Root, "Manager");

    public Sandbox(bool loader = true)
    {
        Write("Game/Renrozo.exe", ""); Write("Game/Renrozo_Data/Managed/Assembly-CSharp.dll", "");
        Directory.CreateDirectory(ExecutableDirectory);
        if (!loader) return;
        foreach (var (path, text) in LoaderFiles()) Write("Game/" + path, text);
        // The real BepInEx assembly that the tests reference is copied into core.
        File.Copy(typeof(BepInPlugin).Assembly.Location, Path.Combine(Game, "BepInEx/core/BepInEx.dll"));
    }

    public static (string Path, string Text)[] LoaderFiles() =>
        [("BepInEx/core/BepInEx.Preloader.dll", ""), ("winhttp.dll", ""), (".doorstop_version", ""),
         ("doorstop_config.ini", "[General]\nenabled = true\ntarget_assembly = BepInEx\\core\\BepInEx.Preloader.dll\n")];

    public string Write(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public ProfileManager Manager(Action<string>? checkpoint = null) => new(Game, ExecutableDirectory, checkpoint);

    /// <summary>
    /// The constructor is picked from the runtime types of the arguments; ("com.absent", hard)
    /// selects the (string, DependencyFlags) overload.
    /// </summary>
    public static CustomAttributeBuilder Attribute<T>(params object[] arguments)
        => new(typeof(T).GetConstructor(arguments.Select(a => a.GetType()).ToArray())!, arguments);

    /// <summary>Builds Files/&lt;file&gt;.dll holding one plugin type.</summary>
    public string Plugin(string guid, string version = "1.0.0", string? file = null, params CustomAttributeBuilder[] attributes)
    {
        // A separate file name lets two assemblies carry the same GUID, as the duplicate-GUID test
        // needs.
        file ??= guid;
        var folder = Path.Combine(Root, "Files"); Directory.CreateDirectory(folder);
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(file), AssemblyBuilderAccess.Save, folder);
        var type = assembly.DefineDynamicModule(file, file + ".dll").DefineType(guid + ".Plugin", TypeAttributes.Public);
        type.SetCustomAttribute(Attribute<BepInPlugin>(guid, guid, version));
        foreach (var attribute in attributes) type.SetCustomAttribute(attribute);
        type.CreateType(); assembly.Save(file + ".dll");
        return Path.Combine(folder, file + ".dll");
    }

    public string Zip(string name, params (string Entry, string Source)[] entries)
    {
        var path = Path.Combine(Root, name);
        using var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        foreach (var (entry, source) in entries)
            using (var output = archive.CreateEntry(entry).Open()) output.Write(File.ReadAllBytes(source), 0, (int)new FileInfo(source).Length);
        return path;
    }

    /// <summary>
    /// Deletes the root with every file the test created.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}
