using GoldBox.Core.Ecl;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

/// <summary>
/// Writes autosaves: one when the running script changes within the same game, and one before a fight from the snapshot taken at the last prompt.
/// </summary>
public sealed class Autosave
{
    public const string AreaKind = "auto-area";
    public const string FightKind = "auto-fight";

    private readonly ClientSettings _settings;
    private (byte[], EclParty)? _snapshot;
    private object _game;
    private int _script = -1;

    /// <summary>Whether the fight copy for the current snapshot was already written.</summary>
    private bool _fightWritten;

    private ClientPlayer _player;

    public Autosave(ClientSettings settings)
    {
        _settings = settings;
    }

    public void Prompt(ClientPlayer player, PorGame game)
    {
        // With autosaves off or no save book, the snapshot is dropped, so no fight autosave
        // follows.
        if (_settings.Autosaves <= 0 || player.Saves is not SaveBook saves)
        {
            _snapshot = null;
            _game = null;
            return;
        }
        int script = game.Vm.CurrentScript;
        (byte[], EclParty)? snapshot = player.SaveSnapshot('1');
        // Without a new snapshot, the previous one stays in use.
        if (snapshot == null)
            return;
        // Counts as a move only within the same game, so the first prompt of a game writes
        // nothing.
        bool moved = ReferenceEquals(game, _game) && script != _script;
        _player = player;
        _game = game;
        _script = script;
        _snapshot = snapshot;
        // Each new snapshot allows one fight autosave.
        _fightWritten = false;
        if (moved)
            player.WriteAutosave(snapshot.Value, saves.NextAutosave(), AreaKind);
    }

    public void FightStarting()
    {
        if (_settings.Autosaves <= 0 || _fightWritten || _snapshot is not { } snapshot || _player?.Saves is not SaveBook saves)
            return;
        // Set before writing, so one snapshot yields at most one fight autosave.
        _fightWritten = true;
        _player.WriteAutosave(snapshot, saves.NextAutosave(), FightKind);
    }
}
