using System;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Core.Sound;

namespace GoldBox.Client.Play;

// Everything the camp screens work with.
public sealed class CampContext
{
    public required TradeContext Trade { get; init; }
    public required CampState State { get; init; }
    public required CampSpells Spells { get; init; }
    public required CampRest Rest { get; init; }
    public required EclMemory Memory { get; init; }
    public CampCast Cast { get; init; }
    public Func<char, string> Save { get; init; }
    public SaveBook Saves { get; init; }
    public Action Quit { get; init; }
    public Action<EclCharacter> EditIcon { get; init; }
    public EffectHandlers Effects { get; init; }
    public Action<SoundCue> Cue { get; init; }
    public Action InterfaceRedraw { get; init; }
    public Action<string> MagicEntry { get; set; }
    public CampFix Fix { get; init; }

    /// <summary>
    /// Each call builds a new message layer with resting fixed for it. The game speed is read at
    /// each message.
    /// </summary>
    public OutsideEffectMessages OutsideMessages(bool resting)
        => new(Dialog.Text, Dialog.Ask, () => Memory.GameSpeed,
            Resources.CombatTexts, () => resting, Cue,
            () => Trade.FrameTextBox(true),
            Trade.HoldRosterName, Trade.RosterDrawn);

    /// <summary>
    /// These come from Trade, so the camp and trade screens share one dialog, text and party.
    /// </summary>
    public Dialog Dialog => Trade.Dialog;
    public GameText Text => Trade.Text;
    public EclParty Party => Trade.Party;

    internal ListRequest LastPage { get; set; }

    // Whether casting is offered on the memorised page.
    internal Func<bool> CastCheck { get; init; }

    // The memorised-page pick.
    internal Func<(int spell, bool sentence)> CastPage { get; init; }

    // The instant's cast.
    internal Action<EclCharacter, int> CastSpell { get; init; }

    /// <summary>
    /// Resources and Care start as fresh instances when none are given.
    /// </summary>
    public ClientResources Resources { get; init; } = new ClientResources();
    public CampCareOptions Care { get; init; } = new CampCareOptions();
}
