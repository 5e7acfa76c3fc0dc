using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

/// <summary>
/// Opens the combat-info page during a fight and the party page outside one. Each page opens from
/// its key or from a click on its area of the screen.
/// </summary>
public sealed class InfoPanels
{
    private readonly TextFont _font;
    private readonly IScreenHost _host;
    private readonly ClientResources _resources;
    private readonly Func<bool> _combatInfo, _partyHud;

    /// <param name="combatInfo">Whether the combat-info page is offered at all.</param>
    /// <param name="partyHud">Whether the party page is offered outside a fight.</param>
    public InfoPanels(TextFont font, IScreenHost host, ClientResources resources,
                      Func<bool> combatInfo, Func<bool> partyHud)
    {
        _font = font; _host = host; _resources = resources;
        _combatInfo = combatInfo; _partyHud = partyHud;
    }

    /// <summary>The live fight the combat-info page reads off.</summary>
    public required CombatView Fight { get; init; }

    /// <summary>The party the party page reads off.</summary>
    public required Func<EclParty?> Party { get; init; }

    // --- opening the panels ---

    /// <summary>The page this last opened.</summary>
    public IScreen? Opened { get; private set; }

    /// <summary>Opens a page from a click queued by <see cref="Click"/> or from the page's key. In a
    /// fight that is the combat-info page, and outside one it is the party page. Returns true when
    /// a page was opened here.</summary>
    public bool Open(ActionInput input)
    {
        // A queued click is used up here even when its page is not offered. It is checked before
        // the keys, against the fight state as it is now.
        if (_clicked)
        {
            _clicked = false;
            if (Fight.Active ? _combatInfo() : _partyHud())
            {
                if (Fight.Active) OpenCombat();
                else return OpenParty();
                return true;
            }
        }

        if (Fight.Active)
        {
            if (!_combatInfo() || !input.Pressed(GameAction.CombatInfo)) return false;
            OpenCombat();
            return true;
        }
        if (!_partyHud() || !input.Pressed(GameAction.PartyInfo)) return false;
        return OpenParty();
    }

    /// <summary>Pushes a combat-info page for the fight as it stands.</summary>
    private void OpenCombat()
    {
        var panel = new CombatInfoScreen(_font, _host, Fight, _resources, CombatInfoScreen.Opening(Fight));
        Opened = panel;
        _host.Push(panel);
    }

    /// <summary>Pushes the party page. Returns false when there is no party page to show.</summary>
    private bool OpenParty()
    {
        // PartyPage records Opened itself, so only OpenCombat sets it here.
        var screen = PartyPage();
        if (screen is null) return false;
        _host.Push(screen);
        return true;
    }

    /// <summary>Whether the party page can be opened. It needs no fight, the page to be offered, and
    /// someone in the party.</summary>
    public bool CanOpenParty => !Fight.Active && _partyHud() && PartyHud.PartySide(Party(), null).Count > 0;

    /// <summary>Builds the party page, records it in <see cref="Opened"/> and returns it. Returns null
    /// when <see cref="CanOpenParty"/> is false.</summary>
    public IScreen? PartyPage()
    {
        if (!CanOpenParty) return null;
        var current = PartyHud.PartySide(Party(), null);
        var page = new PartyHudScreen(_font, _host, current, _resources);
        Opened = page;
        return page;
    }

    // --- clicks ---

    /// <summary>A click that the next <see cref="Open"/> turns into opening a page.</summary>
    private bool _clicked;

    /// <summary>Records a click that should open a page. In a fight that is a left click on the
    /// right-hand part of row 1, when nothing else is listed there. Outside one it is a right click
    /// on the party strip's area, when the game is waiting on nothing.</summary>
    public bool Click(ScreenClick click, PlayerRequest? pending)
    {
        // A click is given in pixels, and text cells are 8 by 8.
        int col = click.X / 8, row = click.Y / 8;
        if (Fight.Active)
        {
            // In a fight, only a left click counts, on row 1 from column 23, and only when no
            // page, kept list or list request is showing.
            if (!_combatInfo() || click.Right || row != 1
                || col < 23
                || Fight.Page is not null || Fight.KeptList is not null || pending is ListRequest) return false;
            // The assignment yields true.
            return _clicked = true;
        }
        // Outside a fight, only a right click counts, with nothing pending, from column 17 on rows
        // 4 to 11, and only with someone in the party.
        if (!_partyHud() || !click.Right || pending is not null
            || col < 17 || row < 4 || row > 11
            || PartyHud.PartySide(Party(), null).Count == 0) return false;
        return _clicked = true;
    }
}
