// Stand-in for BepInEx 5, which NuGet does not serve: only the plugin attribute types that
// PluginScanner reads from a plugin's metadata. Tests build plugin DLLs with it, and it serves as
// BepInEx/core/BepInEx.dll of a stand-in loader. It loads no plugins.
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version) { }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }

    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInIncompatibility : Attribute
{
    public BepInIncompatibility(string IncompatibilityGUID) { }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInProcess : Attribute
{
    public BepInProcess(string ProcessName) { }
}
