using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Data.Por;

/// <summary>
/// The party of an original save: each member's record file (<c>.SAV</c>) named by the save's file
/// stems, with its item (<c>.ITM</c>) and effect (<c>.SPC</c>) records, and the refresh the
/// original gives the members once they are loaded.
/// </summary>
public static class PorParty
{
    /// <summary>
    /// The save's members in its stem order, each read from the first folder holding its .SAV
    /// (names compared regardless of case); a stem without a .SAV is left out, and missing .ITM or
    /// .SPC files give no items or effects. The first member is current.
    /// </summary>
    public static EclParty Load(PorSaveGame save, IReadOnlyList<string> dirs)
    {
        var party = new EclParty();
        foreach (var stem in save.PartyFileStems)
        {
            if (Read(dirs, stem + ".SAV") is not { } record) continue;
            var c = new EclCharacter(record, 285);
            foreach (var item in Records(Read(dirs, stem + ".ITM"), 63)) c.Items.Add(item);
            foreach (var effect in Records(Read(dirs, stem + ".SPC"), 9)) c.Effects.Add(effect);
            party.Members.Add(c);
        }
        party.CurrentIndex = party.Members.Count > 0 ? 0 : -1;
        return party;
    }

    /// <summary>
    /// The refresh after a load: every member's level statistics (THAC0, saving throws, spell
    /// slots, thief skills) are set again from the level tables, when there are any.
    /// </summary>
    public static void RefreshOnLoad(EclParty party, LevelStatsTables? levels)
    {
        if (levels is null) return;
        foreach (var c in party.Members) LevelStats.Apply(c, levels);
    }

    private static byte[]? Read(IReadOnlyList<string> dirs, string name)
    {
        foreach (var dir in dirs)
        {
            if (!Directory.Exists(dir)) continue;
            var path = Directory.EnumerateFiles(dir)
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
            if (path is not null) return File.ReadAllBytes(path);
        }
        return null;
    }

    /// <summary>Whole records of <paramref name="size"/> bytes; a short tail is dropped.</summary>
    private static IEnumerable<byte[]> Records(byte[]? file, int size)
    {
        if (file is null) yield break;
        for (var at = 0; at + size <= file.Length; at += size) yield return file[at..(at + size)];
    }
}
