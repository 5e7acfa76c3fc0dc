using System.Globalization;
using GoldBox.Client.Audio;
using GoldBox.Client.Play;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;

namespace GoldBox.Client;

/// <summary>
/// How to start GoldBox: <c>--save A</c> takes a save slot's file, <c>--save SAVGAMA.DAT</c> a named one,
/// <c>--area N --at X,Y,F</c> a square of an area.
/// </summary>
public sealed record ClientOptions
{
    public string? GameDirectory { get; init; }
    public string? ModuleDirectory { get; init; }
    public string? Save { get; init; }
    public int? Area { get; init; }
    public (int X, int Y, int Facing)? At { get; init; }
    public int Scale { get; init; } = 3;
    public uint? Seed { get; init; }
    /// <summary>
    /// Null means neither switch was given, so the caller can tell "unset" from an explicit false.
    /// </summary>
    public bool? Stretch43 { get; init; }
    public string? AmigaDirectory { get; init; }
    public string? CotabDirectory { get; init; }
    public PorArtChoice? Art { get; init; }
    public string? Sound { get; init; }
    public AnimationSpeed? AnimationSpeed { get; init; }
    public string? ProgramWord { get; init; }
    // Alt and Ctrl pass through to the Amiga's keys rather than widening them.
    public bool? AmigaAltKeys { get; init; }
    public bool? AmigaGridOffText { get; init; }
    // The Amiga Roster's F5 DELETE.
    public bool? RosterDeletes { get; init; }
    public bool? DebugTools { get; init; }

    public const string Usage = "usage: GoldBox.Client [--game DIR] [--amiga DIR] [--cotab DIR] [--module DIR] " +
        "[--art dos|best|amiga] " +
        "[--save A|FILE] [--area N --at X,Y,F] [--scale K] [--stretch|--no-stretch] " +
        "[--sound speaker|tandy|tandy-early|amiga|off] " +
        "[--anim-speed slowest|slower|original|faster|fastest|instant] " +
        "[--param WORD|--no-param] " +
        "[--amiga-alt-keys|--no-amiga-alt-keys] " +
        "[--amiga-grid-off-text|--no-amiga-grid-off-text] " +
        "[--roster-deletes|--no-roster-deletes] [--debug|--no-debug] " +
        "[--seed N]";

    public static ClientOptions Parse(IReadOnlyList<string> args)
    {
        // Moves i onto the value, so the loop resumes after it and never reads a value as a
        // switch.
        string Next(ref int i)
        {
            if (i + 1 >= args.Count) throw new ArgumentException($"{args[i]} needs a value");
            return args[++i];
        }
        // "off" is accepted even when ClientAudio.Parse rejects it; what is stored is whatever
        // ClientAudio.Word returns for the parse result.
        static string? SoundWord(string word) =>
            ClientAudio.Parse(word) is null && !word.Equals("off", StringComparison.OrdinalIgnoreCase)
                ? throw new ArgumentException($"--sound {word}: use speaker, tandy, tandy-early, amiga or off")
                : ClientAudio.Word(ClientAudio.Parse(word));
        static AnimationSpeed SpeedWord(string word) =>
            AnimationTiming.Parse(word)
                ?? throw new ArgumentException(
                    $"--anim-speed {word}: use slowest, slower, original, faster, fastest or instant");
        static PorArtChoice ArtWord(string word) =>
            ClientArt.Parse(word) ?? throw new ArgumentException($"--art {word}: use dos, best or amiga");
        var options = new ClientOptions();
        // Each switch replaces only its own property, so a repeated switch keeps its last value.
        for (var i = 0; i < args.Count; i++)
            options = args[i] switch
            {
                "--game" => options with { GameDirectory = Next(ref i) },
                "--module" => options with { ModuleDirectory = Next(ref i) },
                "--save" => options with { Save = Next(ref i) },
                "--area" => options with { Area = int.Parse(Next(ref i), CultureInfo.InvariantCulture) },
                "--at" => options with { At = ParseAt(Next(ref i)) },
                "--scale" => options with { Scale = int.Parse(Next(ref i), CultureInfo.InvariantCulture) },
                "--seed" => options with { Seed = uint.Parse(Next(ref i), CultureInfo.InvariantCulture) },
                "--stretch" => options with { Stretch43 = true },
                "--no-stretch" => options with { Stretch43 = false },
                "--amiga" => options with { AmigaDirectory = Next(ref i) },
                "--cotab" => options with { CotabDirectory = Next(ref i) },
                // `--no-param` leaves the word empty.
                "--param" => options with { ProgramWord = Next(ref i) },
                "--no-param" => options with { ProgramWord = "" },
                "--amiga-alt-keys" => options with { AmigaAltKeys = true },
                "--no-amiga-alt-keys" => options with { AmigaAltKeys = false },
                "--amiga-grid-off-text" => options with { AmigaGridOffText = true },
                "--no-amiga-grid-off-text" => options with { AmigaGridOffText = false },
                "--roster-deletes" => options with { RosterDeletes = true },
                "--no-roster-deletes" => options with { RosterDeletes = false },
                "--debug" => options with { DebugTools = true },
                "--no-debug" => options with { DebugTools = false },
                "--sound" => options with { Sound = SoundWord(Next(ref i)) },
                "--anim-speed" => options with { AnimationSpeed = SpeedWord(Next(ref i)) },
                "--art" => options with { Art = ArtWord(Next(ref i)) },
                var arg => throw new ArgumentException($"unknown argument {arg}"),
            };
        // Checked only after every switch is read, so the order of --area, --at and --save on the
        // command line does not matter.
        return options.Area is not null && options.At is null
            ? throw new ArgumentException("--area needs --at X,Y,F")
            : options.Area is not null && options.Save is not null ? throw new ArgumentException("--area and --save exclude each other") : options;
    }

    /// <summary><c>X,Y,F</c>: the square 0-15 and the facing `N`, `E`, `S` or `W`.</summary>
    static (int X, int Y, int Facing) ParseAt(string s)
    {
        var parts = s.Split(',');
        if (parts.Length != 3) throw new ArgumentException("--at wants X,Y,F (e.g. 15,4,W)");
        // Non-numbers throw int.Parse's FormatException, not ArgumentException.
        var x = int.Parse(parts[0], CultureInfo.InvariantCulture);
        var y = int.Parse(parts[1], CultureInfo.InvariantCulture);
        // Facings are even steps of 0..6, so this never produces an odd facing. For example,
        // "15,4,w" gives (15, 4, 6).
        var facing = parts[2].ToUpperInvariant() switch
        {
            "N" => 0,
            "E" => 2,
            "S" => 4,
            "W" => 6,
            _ => throw new ArgumentException($"facing {parts[2]}: use N, E, S or W"),
        };
        // The facing is parsed first, so "16,0,Q" reports the facing, not the square.
        return x is < 0 or > 15 || y is < 0 or > 15 ? throw new ArgumentException("squares are 0..15") : (x, y, facing);
    }

    /// <summary>A LETTER is the engine's save slot ('A' is SAVGAMA.DAT); anything else is
    /// returned as given.</summary>
    public static string SaveFileName(string save) =>
        save.Length == 1 && char.IsLetter(save[0]) ? $"SAVGAM{char.ToUpperInvariant(save[0])}.DAT" : save;

    /// <summary><c>--save A|FILE</c>: a letter is <see cref="PorEngineSave"/>'s slot file first,
    /// then the legacy <c>SAVGAM&lt;L&gt;.DAT</c>, from our folder and then the module's.
    /// A bare file name is looked up in the same folders; anything else is a path used whole.
    /// Null when nothing matches -- nothing to load from.</summary>
    public static string? ResolveSave(string save, string? ownFolder, string? moduleSaves)
    {
        // A folder that no longer exists resolves like no folder at all.
        static string? Find(string? folder, string name)
        {
            // A null or missing folder yields null, so the ?? chain just moves on to the next
            // place.
            if (folder is { } && Directory.Exists(folder) && new PorGameDirectory(folder).Find(name) is { } found) return found;
            return null;
        }
        if (save.Length == 1 && char.IsLetter(save[0]))
        {
            var engine = PorEngineSave.FileName(save[0]);
            var legacy = SaveFileName(save);
            // Our folder wins over the module's, and in each folder the engine's slot name wins
            // over the legacy name.
            return Find(ownFolder, engine) ?? Find(ownFolder, legacy)
                ?? Find(moduleSaves, engine) ?? Find(moduleSaves, legacy);
        }
        // A name with no folder part is looked up in our folder and then the module's. If neither
        // has it, it still falls through to File.Exists, which reads it against the working
        // directory.
        if (Path.GetFileName(save) == save && (Find(ownFolder, save) ?? Find(moduleSaves, save)) is { } named) return named;
        return File.Exists(save) ? save : null;
    }

    /// <summary>The slot a <c>--save</c> value reads or writes: the letter itself, the letter of
    /// a legacy <c>SAVGAM&lt;L&gt;.DAT</c>, or of an <c>&lt;L&gt;.JSON</c> for A-J; otherwise 'A'.</summary>
    public static char SlotOf(string save)
    {
        // Upper-casing and stripping the folder make "saves/savgamc.dat" give 'C'. "K.JSON" falls
        // to 'A' because only A-J count.
        var name = Path.GetFileName(save).ToUpperInvariant();
        if (name.Length == 1 && char.IsLetter(name[0])) return name[0];
        return name switch
        {
            ['S', 'A', 'V', 'G', 'A', 'M', var letter, '.', 'D', 'A', 'T'] => letter,
            [var letter and >= 'A' and <= 'J', '.', 'J', 'S', 'O', 'N'] => letter,
            _ => 'A',
        };
    }
}
