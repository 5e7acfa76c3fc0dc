/*
 * Gathers the services and callbacks the camp screens share into one object. Trade, State, Spells,
 * Rest and Memory must be set when the object is created. Dialog, Text and Party are not stored
 * here but read from Trade on each access. Resources and Care start as fresh instances unless
 * replaced.
 */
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
    public CampCast Cast { get; set; }
    public Func<char, string> Save { get; set; }
    public SaveBook Saves { get; set; }
    public Action Quit { get; set; }
    public Action<EclCharacter> EditIcon { get; set; }
    public EffectHandlers Effects { get; set; }
    public Action<SoundCue> Cue { get; set; }
    public Action InterfaceRedraw { get; set; }
    public Action<string> MagicEntry { get; set; }
    public CampFix Fix { get; set; }

    /// <summary>
    /// Each call builds a new message layer. The resting flag is captured when it is built and
    /// stays fixed for that instance, while game speed is read from Memory each time the layer
    /// asks.
    /// </summary>
    public OutsideEffectMessages OutsideMessages(bool resting)
        => new(Dialog.Text, Dialog.Ask, () => Memory.GameSpeed,
            Resources.CombatTexts, () => resting, Cue,
            () => Trade.FrameTextBox(true),
            Trade.HoldRosterName, Trade.RosterDrawn);

    /// <summary>
    /// These forward to Trade, so replacing Trade's dialog, text or party is seen here at once.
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

    public ClientResources Resources { get; set; } = new ClientResources();
    public CampCareOptions Care { get; set; } = new CampCareOptions();
}
