using GoldBox.Core.Ecl;
using GoldBox.Data.Games;
using GoldBox.Data.Module.Por;

namespace GoldBox.Data.Por;

/// <summary>
/// A slot save found in the content's save folder: either a DOS-engine save
/// (<c>SAVGAM?.DAT</c>, the layout <see cref="PorSaveGame"/> reads) or a port
/// save read through <see cref="PorEngineSave"/>.
/// </summary>
public static class PorShippedSave
{
    /// <summary><c>(save, party)</c> for slot <paramref name="slot"/>, or null if
    /// the save folder holds none. DOS saves take precedence; their party is
    /// loaded by <see cref="PorParty.Load"/>, a port save's is its own roster.</summary>
    public static (PorSaveGame Save, EclParty Party)? Open(IGameContent content, char slot)
    {
        var dir = content.SaveFolder;
        // A missing or unset save folder yields null rather than an exception.
        if (dir is null || !Directory.Exists(dir)) return null;
        var pd = new PorGameDirectory(dir);
        var dos = pd.Find(PorSaveGame.FileName(slot));
        if (dos is not null)
        {
            var save = PorSaveGame.Open(dos);
            return (save, PorParty.Load(save, [dir]));
        }
        // A port save is looked for only when the slot has no DOS file.
        var port = pd.Find(PorEngineSave.FileName(slot));
        if (port is null) return null;
        var doc = PorEngineSave.Read(port);
        // A port save without a roster still returns a party, an empty one.
        return (PorEngineSave.ToSaveGame(doc), PorEngineSave.Party(doc) ?? new EclParty());
    }
}
