using GoldBox.Core;
using GoldBox.Data;

namespace GoldBox.Characters;

/// <summary>One export output: a record (save or roster) and its parts.</summary>
/// <param name="StemOf">The record's file stem: a native character's name.
/// With <see langword="null"/> the character's generated stem names it.</param>
/// <param name="ListEntry">A native character's row in the native saves list.</param>
public sealed record ExportKind(
    string Id, string Label, string RecordExtension,
    Func<CharacterDocument, string>? Hint = null,
    string? ListFile = null, string ListLineEnd = "\r\n",
    Func<NativeCharacter, string>? StemOf = null,
    Func<NativeCharacter, string>? ListEntry = null)
{
    /// <summary>A character's native save record groups its sheet with its
    /// gear in one directory.</summary>
    public const string Save = "save";

    /// <summary>A character's roster record gives him, his inventory, and
    /// his effect records.</summary>
    public const string Roster = "roster";
}

/// <summary>One export output family of a game.</summary>
public sealed record ExportTarget(
    string Format,
    string Label,
    IReadOnlyList<ExportKind> Kinds,
    Func<CharacterDocument, string> DefaultStem,
    string ItemExtension,
    string EffectExtension)
{
    /// <summary>The kind with an id.</summary>
    public ExportKind Kind(string id) =>
        Kinds.FirstOrDefault(k => k.Id == id)
        ?? throw new ArgumentException($"{Format} has no '{id}' files");

    /// <summary>The files of one native character of a kind, under a stem.</summary>
    public List<(string Name, byte[] Bytes)> Files(
        NativeCharacter n, string stem, ExportKind kind) =>
    [
        (stem + "." + kind.RecordExtension, n.Record),
        .. n.Items.Count > 0
            ? new[] { (stem + "." + ItemExtension, n.Items.SelectMany(x => x).ToArray()) }
            : [],
        .. n.Effects.Count > 0
            ? new[] { (stem + "." + EffectExtension, n.Effects.SelectMany(x => x).ToArray()) }
            : [],
    ];

    /// <summary>The files a sheet's own kind owns under a stem, beyond the record itself.</summary>
    public IEnumerable<string> SideFiles(string stem) =>
        [stem + "." + ItemExtension, stem + "." + EffectExtension];
}

/// <summary>One output file: its name, its bytes, and where redoing it
/// would write it: <see langword="null"/> when new.</summary>
public sealed record ExportFile(string Name, byte[] Bytes, string? Existing);

/// <summary>One character exported to one destination.</summary>
public sealed record ExportPlan(
    CharacterDocument Character, ExportTarget Target,
    ExportKind Kind, string Folder,
    IReadOnlyList<ExportFile> Files, IReadOnlyList<string> Stale,
    string? ListName = null)
{
    /// <summary>Everything redoing this export would write.</summary>
    public IEnumerable<string> Existing =>
        Files.Where(f => f.Existing is not null)
            .Select(f => f.Existing!)
            .Concat(Stale);

    /// <summary>Whether redoing this export would replace anything.</summary>
    public bool Overwrites => Existing.Any();
}
