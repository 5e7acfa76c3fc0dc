using System.Text.Json.Nodes;
using GoldBox.Data.Module;

namespace GoldBox.Characters;

/// <summary>The built-in transfer rules: what converting a character to another game means, as ordinary transfer
/// documents: each entry is a conversion with its steps. The shape is the same as transfer.json's, and a path loads one</summary>
public static class Transfers
{
    /// <summary>The targets these rules convert into</summary>
    public static IReadOnlyDictionary<string, Func<TransferDocument>> BuiltIn { get; } = new Dictionary<string, Func<TransferDocument>>
    {
        ["cotab-dos"] = PorToCotab,
        ["por-amiga"] = ToPorAmiga,
        ["por-dos"] = ToPorDos
    };

    /// <summary>Whether converting between them is a real conversion: a built-in target that takes the source format, except to the same format</summary>
    public static bool Takes(string target, string from) => BuiltIn.TryGetValue(target, out Func<TransferDocument>? document) && target != from &&
        document().Accepts.Any(e => e.From == (from ?? "built") || e.From == "*");

    /// <summary>PoR on the Amiga, from the DOS record or a built character</summary>
    public static TransferDocument ToPorAmiga() => new()
    {
        Target = "por-amiga",
        Accepts =
        [
            new TransferEntry
            {
                // With ToPorDos this lets a character go either way between the two platforms.
                // Takes never offers a format as its own target, even though an entry could match
                // it.
                From = "por-dos",
                Source = "the DOS record's fields at the Amiga record's places",
                Steps = [new TransferStep { Op = "encode", Codec = "por-amiga", Note = "same game, Amiga record" }]
            },
            new TransferEntry
            {
                From = "built",
                Source = "PoR's template with Amiga Create's colours",
                Steps = [new TransferStep { Op = "encode", Codec = "por-amiga", Note = "Amiga record" }]
            }
        ]
    };

    /// <summary>PoR's DOS file, from the Amiga record</summary>
    public static TransferDocument ToPorDos() => new()
    {
        Target = "por-dos",
        Accepts = [new TransferEntry { From = "por-amiga", Source = "the Amiga record's fields at the DOS record's places", Steps = [new TransferStep { Op = "encode", Codec = "por-dos", Note = "same game, DOS record" }] }]
    };

    /// <summary>Pool of Radiance into Curse of the Azure Bonds, as Curse's party menu Add > Pool imports a character,
    /// with the import's fixes</summary>
    public static TransferDocument PorToCotab() => new()
    {
        Target = "cotab-dos",
        Accepts =
        [
            new TransferEntry
            {
                // This is the only source Curse accepts here, so an Amiga record has no direct
                // route into cotab-dos and Takes reports false for it.
                From = "por-dos",
                Source = "Curse of the Azure Bonds v1.3, party menu Add > Pool (GAME.OVR tpov_00a1:22a0, conversion tpov_00a1:14b3)",
                Steps = [new TransferStep { Op = "cotabPorImport", Fixes = ["cotab-import-strength", "cotab-thief-residue"], Note = "Curse's import" }]
            }
        ]
    };

    /// <summary>Converts a character to another game: a built-in conversion's name, or the path of a rules file
    /// (transfer.json). Throws when there are no rules for it</summary>
    public static TransferResult? Apply(CharacterDocument c, string target, TransferContext? context = null)
    {
        TransferDocument document;
        // A path is tried before the built-in names, so a file in the working directory named like
        // a built-in target, such as "por-dos", is read as a rules file instead of the built-in
        // rules.
        if (File.Exists(target))
            document = TransferDocument.Read(target);
        else if (BuiltIn.TryGetValue(target, out Func<TransferDocument>? build))
            document = build();
        else
            throw new ArgumentException($"no transfer rules for '{target}' (built in: {string.Join(", ", BuiltIn.Keys)}; or a transfer.json path)");
        // Any context the caller left out is passed through as null.
        return TransferRules.Apply(document, c, context);
    }
}
