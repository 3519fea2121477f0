/*
 * Tests reading, validating and writing BepInEx-style .cfg files for a mod. The sample keeps CRLF
 * line endings, padded spacing around Speed, comment metadata for type, default and range, and a
 * KeyboardShortcut entry. One test edits a deployed list's config in the game folder; the other
 * checks the validation messages and that a refused save leaves the file unchanged.
 */
namespace Renrozo.ModManager.Tests;

public class SettingsTests
{
    /// <summary>
    /// Speed's line is padded on both sides of = to check that writing keeps the padding.
    /// </summary>
    private const string Config = "## Settings file was created by plugin A v1.0.0\r\n## Plugin GUID: com.test.a\r\n\r\n[General]\r\n\r\n"
        + "## How fast A runs\r\n# Setting type: Int32\r\n# Default value: 5\r\n# Acceptable value range: From 1 to 10\r\nSpeed  =  5   \r\n\r\n"
        + "# Setting type: Boolean\r\n# Default value: true\r\nEnabled = true\r\n\r\n"
        + "# Setting type: String\r\n# Default value: Red\r\n# Acceptable values: Red, Blue\r\nColour = Red\r\n\r\n"
        + "# Setting type: Single\r\nScale = 1.5\r\n\r\n# Setting type: KeyboardShortcut\r\nKey = F1\r\n";

    [Fact]
    public void SettingsOfTheDeployedListAreEditedInTheGameFolder()
    {
        using var box = new Sandbox();
        using var manager = box.Manager();
        var list = manager.GetCurrentList();
        var mod = manager.Install(list, box.Plugin("com.test.a"));
        manager.Apply(list);
        // The file is not named after the GUID, yet the test expects it to be found.
        var file = box.Write("Game/BepInEx/config/A settings.cfg", Config);
        Assert.Equal(["A settings.cfg"], manager.FindModConfigs(list, mod));
        var document = manager.OpenModConfig(list, mod, "A settings.cfg");
        // Nothing changed, so the save returns null; after Speed is set to 7 it returns non-null.
        Assert.Null(manager.SaveModConfig(list, mod, document));
        var speed = document.Settings.Single(s => s.Key == "Speed");
        Assert.Equal(("General", "How fast A runs", "5", "From 1 to 10"), (speed.Section, speed.Description, speed.DefaultValue, speed.Range));
        speed.Value = "7";
        Assert.NotNull(manager.SaveModConfig(list, mod, document));
        // Only the value changes; spacing and CRLF endings stay byte for byte.
        Assert.Equal(Config.Replace("Speed  =  5   ", "Speed  =  7   "), File.ReadAllText(file));
        // The file changed on disk since the document was opened, so a second save with the same
        // document is refused.
        Assert.Throws<IOException>(() => manager.SaveModConfig(list, mod, document));
        // The loader's own config is not a mod config and cannot be opened.
        Assert.Throws<IOException>(() => manager.OpenModConfig(list, mod, "BepInEx.cfg"));
    }

    [Fact]
    public void InvalidSettingValuesAreRefused()
    {
        using var box = new Sandbox();
        using var manager = box.Manager();
        var list = manager.GetCurrentList();
        var mod = manager.Install(list, box.Plugin("com.test.a"));
        // The list was never applied, so its config lives in the profile folder, not the game
        // folder.
        var file = Path.Combine(manager.ProfileDirectory(list), "config/com.test.a.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, Config);
        var document = manager.OpenModConfig(list, mod, "com.test.a.cfg");
        // Sets a value, validates it and puts the old value back, so each check starts from the
        // file's values.
        string? Check(string key, string value)
        { var setting = document.Settings.Single(s => s.Key == key); var old = setting.Value; setting.Value = value; var error = setting.Validate(); setting.Value = old; return error; }
        Assert.Equal("Allowed range: From 1 to 10", Check("Speed", "11"));
        Assert.Equal("Enter a valid Int32 value using a decimal point.", Check("Speed", "2.5"));
        Assert.Equal("Enter true or false.", Check("Enabled", "yes"));
        Assert.Equal("Choose a declared acceptable value.", Check("Colour", "red"));
        Assert.Equal("Enter a valid Single value using a decimal point.", Check("Scale", "Infinity"));
        Assert.StartsWith("Use a single serialized value", Check("Colour", "Blue "));
        Assert.StartsWith("This type or metadata is unsupported", Check("Key", "F2"));
        // Validation must block the save entirely; the file stays as it was.
        document.Settings.Single(s => s.Key == "Speed").Value = "0";
        Assert.Throws<InvalidDataException>(() => manager.SaveModConfig(list, mod, document));
        Assert.Equal(Config, File.ReadAllText(file));
    }
}
