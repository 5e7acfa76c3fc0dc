using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>
/// The rest menu's rules: which time field is picked (days, hours or minutes) and how each key changes
/// the camp's rest time. The screen (ICampRestUi.ChooseRestTime) passes each answer to Press.
/// </summary>
public sealed class RestTimeMenu
{
    /// <summary>
    /// The role of a menu word: Forever starts the rest, Nothing/RoundsRest/MagicOk pick the days, hours
    /// or minutes field, Interrupt adds one to the field and Recovering takes one off, Left and Right move
    /// between the fields; None leaves without resting.
    /// </summary>
    public enum Key { None, Forever, Nothing, RoundsRest, MagicOk, Interrupt, Recovering, Left, Right }

    private readonly CampState _state;
    private readonly EclParty? _party;

    public RestTimeMenu(CampState state, EclParty? party)
    {
        _state = state;
        _party = party;
    }

    /// <summary>The picked field, as a CampTime unit: Days, Hours or TenMinutes (the minutes field).</summary>
    public int Selected { get; private set; } = CampTime.Days;

    /// <summary>Applies one key: null while the choice goes on, true to rest, false to leave.</summary>
    public bool? Press(Key key)
    {
        switch (key)
        {
            case Key.Forever: return true;
            case Key.None: return false;
            case Key.Nothing: Selected = CampTime.Days; break;
            case Key.RoundsRest: Selected = CampTime.Hours; break;
            case Key.MagicOk: Selected = CampTime.TenMinutes; break;
            // Left goes toward the days, right toward the minutes; both stop at the ends.
            case Key.Left: if (Selected < CampTime.Days) Selected++; break;
            case Key.Right: if (Selected > CampTime.TenMinutes) Selected--; break;
            case Key.Interrupt:
                // One more of the field; Validate carries into the next unit (60 minutes make an
                // hour) and caps the days at 99.
                _state.RestTime[Selected]++;
                CampTime.Validate(_state, _party!);
                break;
            case Key.Recovering:
                // One less, borrowing from a higher unit; with nothing left the time stays at zero.
                if (_state.RestTimeLeft) CampTime.Decrement(_state, 1, Selected, _party!);
                break;
        }
        return null;
    }
}
