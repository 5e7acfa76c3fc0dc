using System.Text;

namespace GoldBox.Characters;

/// <summary>
/// Curse of the Azure Bonds' character files: individual CHARSAVE.FMT records, named with the
/// character's own name minus spaces, points, "*"s, commas, question marks and path characters,
/// first eight letters, upper case, and the party bundle SAVGAM.DAT, whose party block lists the roster.
/// </summary>
public static class CotabCharacterFiles
{
    public const int SaveGameSize = 13149;
    /// <summary>
    /// The party count is at 12820. Eight 41-byte name entries follow from 12821, each a length
    /// byte and 40 characters: 12821 + 8 × 41 = 13149.
    /// </summary>
    public const int OffPartySize = 12820;
    public const int OffNames = 12821;

    /// <summary>A character record with its item and effect records.</summary>
    public static NativeCharacter Read(string recordPath) => PorCharacterFiles.Read(recordPath, "swg", "fx");

    /// <summary>The party block's characters, read from their record files beside SAVGAM.DAT.</summary>
    public static List<NativeCharacter> ReadSaveGameParty(string savgamPath)
    {
        var data = File.ReadAllBytes(savgamPath);
        if (data.Length != SaveGameSize)
            throw new FormatException($"{savgamPath}: a Curse save game is {SaveGameSize} bytes");
        // The full path gives a directory even for a bare file name.
        var dir = Path.GetDirectoryName(Path.GetFullPath(savgamPath))!;
        var party = new List<NativeCharacter>();
        foreach (var stem in PartyStems(data))
        {
            // A listed character with no record file is skipped, so the party can be shorter than
            // the block lists.
            if (PorCharacterFiles.Find(dir, $"{stem}.sav") is not { } path) continue;
            party.Add(Read(path));
        }
        return party;
    }

    /// <summary>The names the party block lists, as they are compared with a record file's stem.</summary>
    public static List<string> PartyStems(byte[] b) =>
        Enumerable.Range(0, Math.Min((int)b[OffPartySize], 8))
            .Select(i => OffNames + 41 * i)
            .Select(p => Encoding.ASCII.GetString(b, p + 1, Math.Min((int)b[p], 40)))
            .ToList();

    /// <summary>The file stem a character's name is saved under.</summary>
    public static string Stem(string name)
    {
        // For example, "Lady Ann Marie." gives "LADYANNM": the filtered characters are dropped,
        // the first eight kept, then upper-cased.
        var accepted = new string(name.Where(c => !" .*,?/\\:;|".Contains(c)).ToArray());
        return (accepted.Length > 8 ? accepted[..8] : accepted).ToUpperInvariant();
    }
}
