/*
 * Parses a BepInEx-style settings file into editable entries and writes edits back with minimal
 * change. The ModConfigDocument constructor splits the text into lines, attaches the '#' metadata
 * comments just above each key = value line to a ModSetting, and records where its value sits.
 * Callers change Value, check it with Validate, then call Render, which validates each changed
 * entry again and replaces only those lines.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Renrozo.ModManager;

/// <summary>
/// One key = value entry with its metadata; Prefix + Value + Suffix rebuilds its line.
/// </summary>
public sealed class ModSetting
{
    /// <summary>
    /// Index into the document's split array, always even because odd indexes hold line separators.
    /// </summary>
    internal int Line { get; init; }
    internal static readonly string[] Numbers =
        ["Byte", "SByte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Single", "Double", "Decimal"];

    public string Section { get; internal init; } = "";
    public string Key { get; internal init; } = "";
    public string Type { get; internal init; } = "";
    public string Description { get; internal init; } = "";
    public string? DefaultValue { get; internal init; }
    public string[] Choices { get; internal init; } = [];
    public bool MultipleChoices { get; internal init; }
    public string? Range { get; internal init; }
    public string Value { get; set; } = "";
    public bool Editable { get; internal set; }
    internal string Original { get; init; } = "";
    internal string Prefix { get; init; } = "";
    internal string Suffix { get; init; } = "";

    /// <summary>
    /// Returns null when Value is acceptable, else a message; checks stop at the first failure.
    /// </summary>
    public string? Validate()
    {
        // Entries that cannot be checked pass only while their text is unchanged.
        if (!Editable) return Value == Original ? null : "This type or metadata is unsupported; leave its value unchanged.";
        // The value is written between Prefix and Suffix on one line, so line breaks, NUL or
        // surrounding spaces would change the file's layout.
        if (Value.Contains('\r') || Value.Contains('\n') || Value.Contains('\0') || Value != Value.Trim())
            return "Use a single serialized value without leading or trailing whitespace. For text use BepInEx escapes such as \\n.";
        if (Choices.Length > 0)
        {
            // With multiple values allowed, each comma-separated part is trimmed and checked, so
            // "A, B" passes when A and B are declared; only String choices are case-sensitive.
            var selected = MultipleChoices ? Value.Split(',').Select(v => v.Trim()) : new[] { Value };
            var comparer = Type == "String" ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            if (selected.Any(v => !Choices.Contains(v, comparer))) return "Choose a declared acceptable value.";
        }
        if (Type == "Boolean" && !bool.TryParse(Value, out _)) return "Enter true or false.";
        if (!Numbers.Contains(Type)) return null;
        var culture = CultureInfo.InvariantCulture;
        // Integer style accepts a sign but no decimal point, exponent or thousands separator; with
        // the invariant culture "1,5" fails everywhere.
        const NumberStyles styles = NumberStyles.Integer;
        // Single and Double also reject NaN and infinities, which parse successfully; Decimal
        // takes the default branch.
        var valid = Type switch
        {
            "Byte" => byte.TryParse(Value, styles, culture, out _),
            "SByte" => sbyte.TryParse(Value, styles, culture, out _),
            "Int16" => short.TryParse(Value, styles, culture, out _),
            "UInt16" => ushort.TryParse(Value, styles, culture, out _),
            "Int32" => int.TryParse(Value, styles, culture, out _),
            "UInt32" => uint.TryParse(Value, styles, culture, out _),
            "Int64" => long.TryParse(Value, styles, culture, out _),
            "UInt64" => ulong.TryParse(Value, styles, culture, out _),
            "Single" => float.TryParse(Value, NumberStyles.Float, culture, out var single) && float.IsFinite(single),
            "Double" => double.TryParse(Value, NumberStyles.Float, culture, out var dbl) && double.IsFinite(dbl),
            _ => decimal.TryParse(Value, NumberStyles.Float, culture, out _)
        };
        if (!valid) return $"Enter a valid {Type} value using a decimal point.";
        if (Range is not null)
        {
            // When Range doesn't read "From X to Y", both groups are empty, parsing the bounds
            // fails and any changed value is reported out of range.
            var match = Regex.Match(Range, @"^From (.+) to (.+)$");
            // Floating types compare as double, all others as decimal, which holds every integer
            // type exactly: Int32 "150" against "From 0 to 100" fails.
            if (Type is "Single" or "Double")
            {
                var number = double.Parse(Value, NumberStyles.Float, culture);
                if (!double.TryParse(match.Groups[1].Value, NumberStyles.Float, culture, out var min) ||
                    !double.TryParse(match.Groups[2].Value, NumberStyles.Float, culture, out var max) ||
                    number < min || number > max) return "Allowed range: " + Range;
            }
            else
            {
                var number = decimal.Parse(Value, NumberStyles.Float, culture);
                if (!decimal.TryParse(match.Groups[1].Value, NumberStyles.Float, culture, out var min) ||
                    !decimal.TryParse(match.Groups[2].Value, NumberStyles.Float, culture, out var max) ||
                    number < min || number > max) return "Allowed range: " + Range;
            }
        }
        return null;
    }
}

/// <summary>
/// Keeps one file's raw line array and its parsed settings so they can be rendered back to bytes.
/// </summary>
public sealed class ModConfigDocument
{
    private readonly string[] lines;
    private readonly bool bom;
    public string RelativePath { get; }
    public IReadOnlyList<ModSetting> Settings { get; }
    public bool IsDirty => Settings.Any(s => s.Value != s.Original);
    internal string SourcePath { get; }
    internal byte[] OriginalBytes { get; }

    internal ModConfigDocument(string path, string relative)
    {
        SourcePath = path;
        RelativePath = relative;
        SafeFiles.NoLinks(path);
        // Size is checked before reading; larger files throw.
        if (new FileInfo(path).Length > 2 * 1024 * 1024) throw new InvalidDataException("Settings file exceeds 2 MB.");
        OriginalBytes = File.ReadAllBytes(path);
        // A UTF-8 byte order mark is skipped for decoding and remembered so Render can restore it.
        bom = OriginalBytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        // The decoder throws on invalid UTF-8 instead of substituting characters, so text that
        // could not round-trip is rejected.
        var text = new UTF8Encoding(false, true).GetString(OriginalBytes, bom ? 3 : 0, OriginalBytes.Length - (bom ? 3 : 0));
        // The capturing group keeps separators: "a\r\nb" splits to ["a", "\r\n", "b"], so
        // concatenating the array restores the exact text and line endings.
        lines = Regex.Split(text, @"(\r\n|\n|\r)");
        var settings = new List<ModSetting>();
        var section = "";
        var comments = new List<string>();
        // Comments gather until the next entry; a section header, blank line or line without '='
        // discards them.
        for (var i = 0; i < lines.Length; i += 2)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith('#')) { comments.Add(trimmed); continue; }
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']')) { section = trimmed[1..^1]; comments.Clear(); continue; }
            if (trimmed.Length == 0) { comments.Clear(); continue; }
            // The key ends at the first '=', so a value may contain '='.
            var eq = lines[i].IndexOf('=');
            if (eq < 0) { comments.Clear(); continue; }
            string? Latest(string prefix) => comments.LastOrDefault(c => c.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..];
            var type = Latest("# Setting type: ") ?? "";
            var original = lines[i][(eq + 1)..];
            var value = original.Trim();
            var range = Latest("# Acceptable value range: ");
            var choices = Latest("# Acceptable values: ")?.Split(", ") ?? [];
            // Any other "# Acceptable" comment is a constraint Validate does not check, so the
            // entry becomes non-editable.
            var unsupported = comments.Any(c => c.StartsWith("# Acceptable", StringComparison.Ordinal) &&
                !c.StartsWith("# Acceptable values: ", StringComparison.Ordinal) &&
                !c.StartsWith("# Acceptable value range: ", StringComparison.Ordinal));
            // For "Speed = 5 " Prefix is "Speed = ", Value "5" and Suffix " ". An all-blank value
            // leaves every space in Prefix and an empty Suffix, so none is written twice.
            settings.Add(new ModSetting()
            {
                Section = section, Key = lines[i][..eq].Trim(), Type = type,
                Description = string.Join("\n", comments.Where(c => c.StartsWith("## ")).Select(c => c[3..])),
                DefaultValue = Latest("# Default value: "), Choices = choices, Range = range,
                MultipleChoices = comments.Any(c => c.StartsWith("# Multiple values can be set")),
                Editable = !unsupported && (type is "Boolean" or "String" || ModSetting.Numbers.Contains(type) || choices.Length > 0),
                Value = value, Original = value, Line = i, Prefix = lines[i][..(eq + 1)] + original[..^original.TrimStart().Length],
                Suffix = value.Length == 0 ? "" : original[original.TrimEnd().Length..],
            });
            comments.Clear();
        }
        // Every copy of a repeated section and key becomes non-editable.
        foreach (var group in settings.GroupBy(s => (s.Section, s.Key)).Where(g => g.Count() > 1))
            foreach (var s in group) s.Editable = false;
        Settings = settings.AsReadOnly();
    }

    /// <summary>
    /// Works on a copy, leaving the document unchanged. Only changed settings are validated; the
    /// first invalid one throws and nothing is returned.
    /// </summary>
    internal byte[] Render()
    {
        var copy = (string[])lines.Clone();
        foreach (var s in Settings.Where(s => s.Value != s.Original))
        {
            var error = s.Validate();
            if (error is not null) throw new InvalidDataException($"[{s.Section}] {s.Key}: {error}");
            copy[s.Line] = s.Prefix + s.Value + s.Suffix;
        }
        // GetBytes emits no byte order mark, so one is prepended only when the file had it.
        var bytes = Encoding.UTF8.GetBytes(string.Concat(copy));
        return bom ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(bytes).ToArray() : bytes;
    }
}
