/*
 * Holds the client's preferences as one JSON object in a config folder picked from XDG variables
 * or the user's home, with the input bindings file kept beside it. Choices such as art, animation
 * speed, difficulty and scaling are stored as lower-case words, and ignored typed properties parse
 * those words, falling back to a default when a word is unknown. Loading turns read failures into
 * defaults, and both saves go through Write, which creates the folder and reports a failure to
 * stderr instead of throwing. FolderBrowser keeps a current folder and its visible subfolders for
 * a picker, and it can also create numbered folders and probe whether a folder is writable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client;

// the client's own preferences
public sealed class ClientSettings
{
    public const string DifficultySection = "difficulty";

    public bool Automap { get; set; } = false;
    public bool AutomapEverywhere { get; set; } = false;
    public bool AutomapReveal { get; set; } = false;

    public bool AutomapPanel { get; set; } = false;

    public string? AutomapExportFolder { get; set; } = null;

    public bool CampFix { get; set; } = false;
    public bool CampFixPools { get; set; } = false;
    public bool CampSpellSets { get; set; } = false;

    public bool CampRestRememorise { get; set; } = false;

    public bool WeaponSets { get; set; } = false;

    public PadChoice? Pad { get; set; } = null;

    [JsonIgnore]
    public PadChoice? PadChoice => Pad is { Empty: false } pad ? pad : null;

    public string? GameDirectory { get; set; } = null;
    public string? AmigaDirectory { get; set; } = null;

    [JsonIgnore]
    public PorArtChoice ArtChoice
    {
        // An unknown or missing Art word gives Best, and the setter writes only dos, amiga or
        // best, so any other enum value is stored as best.
        get => ClientArt.Parse(Art) ?? PorArtChoice.Best;
        set => Art = value switch
        {
            PorArtChoice.Dos => "dos",
            PorArtChoice.Amiga => "amiga",
            _ => "best",
        };
    }

    [JsonIgnore]
    public AnimationSpeed AnimationSpeedChoice
    {
        // Qualified to reach the enum type rather than the string property of the same name; the
        // string is what gets serialised.
        get => AnimationTiming.Parse(AnimationSpeed) ?? Play.AnimationSpeed.Original;
        set => AnimationSpeed = AnimationTiming.Word(value);
    }

    public bool AmigaAltKeys { get; set; } = false;
    public bool AmigaGridOffText { get; set; } = false;
    public bool RosterDeletes { get; set; } = false;

    public bool Stretch43 { get; set; } = false;

    public bool AfterDefeatMenu { get; set; } = false;

    public bool SkipPauses { get; set; } = false;
    public string? ProgramWord { get; set; } = null;

    public static string Folder
    {
        get
        {
            // XDG_CONFIG_HOME is used when it is set and not blank, otherwise ~/.config; with it
            // unset and home /home/u this gives /home/u/.config/goldbox.
            var home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            return Path.Combine(string.IsNullOrWhiteSpace(home)
                ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".config")
                : home, "goldbox");
        }
    }

    public static string SavesFolder
    {
        get
        {
            // The same rule with XDG_DATA_HOME and ~/.local/share, ending in goldbox/por-saves.
            var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            return Path.Combine(string.IsNullOrWhiteSpace(home)
                ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share")
                : home, "goldbox", "por-saves");
        }
    }
    public static string ModuleCacheFolder
    {
        get
        {
            // The same rule with XDG_CACHE_HOME and ~/.cache, ending in goldbox/modules.
            var home = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            return Path.Combine(string.IsNullOrWhiteSpace(home)
                ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".cache")
                : home, "goldbox", "modules");
        }
    }
    /// <summary>
    /// Both files live directly in Folder, so Write has to create that folder on the first save.
    /// </summary>
    private static string SettingsPath => Path.Combine(Folder, "client.json");
    private static string BindingsPath => Path.Combine(Folder, "bindings.json");

    public static ClientSettings Load()
    {
        try
        {
            // A missing file is not an error and yields defaults; properties absent from the JSON
            // keep their initialisers because the serializer starts from a new instance.
            return File.Exists(SettingsPath) ? FromJson(File.ReadAllText(SettingsPath)) : new ClientSettings();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // a damaged or unreadable settings file is not fatal, but it should not vanish silently
            Console.Error.WriteLine($"settings not read ({e.Message}); using defaults");
            return new ClientSettings();
        }
    }

    public void Save() => Write(SettingsPath, ToJson());

    /// <summary>
    /// The typed Choice properties carry JsonIgnore, so only the underlying words and the plain
    /// values are written.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// A JSON null literal deserialises to null, which becomes defaults here, while malformed text
    /// throws JsonException, which Load catches.
    /// </summary>
    public static ClientSettings FromJson(string json) => JsonSerializer.Deserialize<ClientSettings>(json) ?? new ClientSettings();

    // an unreadable binding file degrades to the default bindings
    public static InputBindings LoadBindings()
    {
        // A missing file passes null to InputBindings.FromJson; only IO and permission failures
        // are caught here.
        try { return InputBindings.FromJson(File.Exists(BindingsPath) ? File.ReadAllText(BindingsPath) : null); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return InputBindings.Defaults(); }
    }

    public static void SaveBindings(InputBindings b) => Write(BindingsPath, b.ToJson());

    private static void Write(string path, string text)
    {
        // GetDirectoryName is non-null because both paths join Folder with a file name, and
        // CreateDirectory does nothing when the folder already exists.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // a settings file that cannot be saved costs nothing the game needs to keep going
            Console.Error.WriteLine($"could not save {path}: {e.Message}");
        }
    }

    public bool DebugTools { get; set; } = false;

    public List<string>? DebugWatch { get; set; } = null;

    [JsonIgnore]
    public DifficultyLevel? DifficultyChoice
    {
        // Unlike the other choices this stays null for original or an unknown word, and null means
        // no override.
        get => ParseDifficulty(Difficulty);
        // Setting null stores original through DifficultyWord, which the getter reads back as
        // null.
        set => Difficulty = DifficultyWord(value);
    }

    /// <summary>
    /// Gives the enum member's name in lower case, or original for null.
    /// </summary>
    public static string DifficultyWord(DifficultyLevel? level) => level?.ToString().ToLowerInvariant() ?? "original";

    // null when there is nothing to say, which leaves the section out
    public JsonNode? WriteDifficulty() =>
        DifficultyChoice is { } level ? new JsonObject { ["level"] = DifficultyWord(level) } : (JsonNode?)null;

    public void ReadDifficulty(JsonNode? section, Action? saved = null)
    {
        // Reads the string under the level key; a missing section, a non-object or a non-string
        // value all give null.
        var word = (section as JsonObject)?["level"] is JsonValue v && v.TryGetValue<string>(out var w) ? w : null;
        var parsed = ParseDifficulty(word);
        // A word that neither parses nor says original is ignored, so a bad value cannot reset the
        // choice, while an explicit original clears it to null.
        if (parsed is null && !string.Equals(word, "original", StringComparison.OrdinalIgnoreCase)) return;
        // No change means no save; reading original while DifficultyChoice is already null returns
        // here.
        if (parsed == DifficultyChoice) return;
        // After storing, the given saved callback runs, or Save when none is passed, so by default
        // the new value reaches client.json.
        DifficultyChoice = parsed;
        (saved ?? Save)();
    }

    // null for anything else, so an unset or unrecognised value leaves the game's own setting untouched
    public static DifficultyLevel? ParseDifficulty(string? word) =>
        word is null || word.Any(char.IsDigit) || !Enum.TryParse(word, true, out DifficultyLevel level) || !Enum.IsDefined(level) ? null : level;

    [JsonIgnore]
    public FrameScaling ScalingChoice
    {
        // An unknown Scaling word falls back to Original.
        get => FrameScalers.Parse(Scaling) ?? FrameScaling.Original;
        set => Scaling = FrameScalers.Word(value);
    }

    public bool ShrinkToFit { get; set; }

    public bool ReadableFont { get; set; } = false;

    public bool Journal { get; set; } = false;

    public bool CombatInfo { get; set; } = false;

    public bool PartyHud { get; set; } = false;

    public bool ItemDetails { get; set; } = false;

    public bool SortItems { get; set; } = false;

    public bool AutoIdentify { get; set; }

    public int AutoAmmoAmount { get; set; }
    public int AutoAmmoMaxPlus { get; set; }

    public bool QuickOffAfterFight { get; set; } = false;

    public bool ToolLevelUp { get; set; } = false;
    public bool ToolFixStats { get; set; } = false;
    public bool ToolEncampFix { get; set; } = false;
    public bool ToolFixDrain { get; set; } = false;
    public bool ToolRaceHack { get; set; } = false;
    public bool ToolClassConversion { get; set; } = false;
    public bool ToolInventoryCopy { get; set; } = false;

    [JsonIgnore]
    public bool AnyPartyTool => ToolLevelUp || ToolFixStats || ToolEncampFix || ToolRaceHack
        || ToolClassConversion || ToolInventoryCopy;

    public bool SaveList { get; set; } = false;
    public bool MoreSaveSlots { get; set; } = false;
    public bool SaveBackups { get; set; } = false;

    /// <summary>
    /// A count rather than a flag; any positive number turns on SavePageOn.
    /// </summary>
    public int Autosaves { get; set; } = 0;

    public bool SaveAnywhere { get; set; } = false;

    // on when any of the four is, and only then
    [JsonIgnore]
    public bool SavePageOn => SaveList || MoreSaveSlots || SaveBackups || Autosaves > 0;

    /// <summary>
    /// Art, AnimationSpeed, Difficulty and Scaling below are the stored words behind the typed
    /// Choice properties, and each default is the word its parser falls back to anyway.
    /// </summary>
    public string AutomapOverlay { get; set; } = "notes";
    public string Art { get; set; } = "best";
    public string Sound { get; set; } = "speaker";
    public string AnimationSpeed { get; set; } = "original";
    public string Difficulty { get; set; } = "original";
    public string Scaling { get; set; } = "original";

    public bool CheckUpdatesAtStart { get; set; } = true;
}

/// <summary>
/// Every navigation goes through Open, which sets Current, Folders and Unreadable together.
/// </summary>
public sealed class FolderBrowser
{
    public string Current { get; private set; } = "";
    public IReadOnlyList<string> Folders { get; private set; } = [];
    /// <summary>
    /// StartFolder first backs off to the nearest ancestor that exists, so browsing starts in a
    /// real folder.
    /// </summary>
    public FolderBrowser(string start) => Open(StartFolder(start));

    // the most recent open could not be read
    public bool Unreadable { get; private set; }

    /// <summary>
    /// Null at a filesystem root, which makes Up return false.
    /// </summary>
    public string? Parent => Directory.GetParent(Current)?.FullName;

    public void Open(string path)
    {
        // Normalised to a full path with no trailing separator; Current is set even when the
        // listing that follows fails.
        Current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        try
        {
            // Dot-folders are hidden, and names sort case-insensitively, with ordinal order
            // breaking ties such as Maps and maps.
            var listed = new DirectoryInfo(Current).EnumerateDirectories()
                .Select(d => d.Name)
                .Where(n => !n.StartsWith('.'))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ThenBy(n => n, StringComparer.Ordinal)
                .ToList();
            Folders = [.. listed];
            Unreadable = false;
        }
        // a folder that cannot be read is an empty one, not a crash: browsing moves on in that case
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Folders = [];
            // Lets the picker tell an empty folder apart from one it could not list.
            Unreadable = true;
        }
    }

    public void Refresh() => Open(Current);

    // the way back up; reports whether the climb moved at all
    public bool Up()
    {
        var up = Parent;
        if (up is null) return false;
        Open(up);
        return true;
    }

    /// <summary>
    /// The name goes through Path.Combine as given, so .. or an absolute name also works through
    /// Open's normalisation.
    /// </summary>
    public void Enter(string name) => Open(Path.Combine(Current, name));

    public string? MakeFolder(string baseName = "maps")
    {
        try
        {
            // Tries maps, maps-2 and so on up to maps-999, taking the first name used by neither a
            // folder nor a file; null comes back when all are taken or creation fails.
            for (int n = 1; n < 1000; n++)
            {
                var name = n == 1 ? baseName : $"{baseName}-{n}";
                var path = Path.Combine(Current, name);
                // Refresh puts the new folder into Folders before its name is returned.
                if (!Directory.Exists(path) && !File.Exists(path)) { Directory.CreateDirectory(path); Refresh(); return name; }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return null;
    }

    // a probe file created in the folder and deleted again on close
    public bool Writable()
    {
        try
        {
            // CreateNew with a fresh GUID name never overwrites a file, and DeleteOnClose removes
            // the probe when the using scope ends; the buffer is one byte since nothing is
            // written.
            using var probe = new FileStream(Path.Combine(Current, $".goldbox-probe-{Guid.NewGuid():N}"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    // a picker opens as far up as a folder remembered still exists
    public static string StartFolder(string? wanted)
    {
        if (!string.IsNullOrWhiteSpace(wanted))
        {
            try
            {
                // Walks up from the wanted path, so a remembered /a/b/c where only /a still exists
                // opens /a.
                for (var at = new DirectoryInfo(Path.GetFullPath(wanted)); at is not null; at = at.Parent)
                    if (at.Exists) return Path.TrimEndingDirectorySeparator(at.FullName);
            }
            // a path the platform refuses to normalise is no folder to open at
            catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException) { }
        }
        // Falls back to the home folder, then to the root of the working directory, then to /.
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        return home is { Length: > 0 } ? home : Path.GetPathRoot(Environment.CurrentDirectory) ?? "/";
    }

    // a folder's name is one entry: where there is room it is shown whole, where there is none it keeps
    // the end, which is what tells two the same at their start apart
    public static string Shorten(string path, int width)
    {
        var sb = new System.Text.StringBuilder(path.Length);
        // Keeps space through underscore and the lower-case letters, upper-casing them, and turns
        // every other character into ?, so a~b becomes A?B.
        foreach (var c in path) sb.Append(c is >= ' ' and <= '_' or >= 'a' and <= 'z' ? char.ToUpperInvariant(c) : '?');
        var upper = sb.ToString();
        if (upper.Length <= width) return upper;
        // below four columns there is no room for the marker
        if (width <= 3) return upper[^Math.Max(0, width)..];
        // cut at a separator where one is near enough, so what remains is a whole folder's name
        var tail = upper[^(width - 3)..];
        // Cuts only at a separator strictly inside the tail; width 10 on /HOME/USER/MAPS takes
        // ER/MAPS, trims it to /MAPS and returns .../MAPS.
        var at = tail.IndexOfAny(['/', '\\']);
        if (at > 0 && at < tail.Length - 1) tail = tail[at..];
        return "..." + tail;
    }
}
