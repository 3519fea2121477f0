// Stand-in for the game Renrozo, which cannot be had here: it runs nothing of the game. Started
// from its game folder, it writes to stand-in.log beside itself what BepInEx would load there
// (the plugin DLLs, whether the loader is present, HideManagerGameObject) and exits.
var folder = AppContext.BaseDirectory;
var plugins = Path.Combine(folder, "BepInEx", "plugins");
var config = Path.Combine(folder, "BepInEx", "config", "BepInEx.cfg");
var loader = File.Exists(Path.Combine(folder, "winhttp.dll")) && File.Exists(Path.Combine(folder, "BepInEx", "core", "BepInEx.dll"));
var hide = File.Exists(config)
    ? File.ReadLines(config).Select(l => l.Split('=')).Where(p => p.Length == 2 && p[0].Trim() == "HideManagerGameObject")
        .Select(p => p[1].Trim()).LastOrDefault() : null;
var lines = new List<string> { "Started " + DateTime.Now.ToString("s"), "Loader present: " + loader, "HideManagerGameObject: " + (hide ?? "not set") };
if (Directory.Exists(plugins))
    lines.AddRange(Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
        .Select(f => "Plugin: " + f.Substring(plugins.Length + 1).Replace('\\', '/')));
File.WriteAllLines(Path.Combine(folder, "stand-in.log"), lines);
