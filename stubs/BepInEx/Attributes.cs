// Stand-in for BepInEx 5, which NuGet does not serve: only the plugin attribute types that
// PluginScanner reads. Tests build plugin DLLs with it, and it serves as BepInEx/core/BepInEx.dll
// of a stand-in loader. It loads no plugins.
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public Version Version { get; } = new(Version);
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
    public string? MinimumVersion { get; }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }

    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        : this(DependencyGUID) => MinimumVersion = MinimumDependencyVersion;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInIncompatibility(string IncompatibilityGUID) : Attribute
{
    public string IncompatibilityGUID { get; } = IncompatibilityGUID;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInProcess(string ProcessName) : Attribute
{
    public string ProcessName { get; } = ProcessName;
}
