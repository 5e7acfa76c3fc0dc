/*
 * Builds the content of the options screen as named groups of SettingToggle entries. Every toggle
 * reads and writes the one ClientSettings instance, and the toggles are wired to callbacks taken
 * from OptionHooks, with hooks.Saved passed to nearly all of them. General builds the flat first
 * group, and Build reuses it as GENERAL. UpdateNow joins that row only when hooks.UpdateScreen is
 * non-null: the spread adds either a one-element array or an empty one.
 */
using GoldBox.Client.Input;
using GoldBox.Client.Screens;
using GoldBox.Core.Explore;
using Microsoft.Xna.Framework.Input;

namespace GoldBox.Client;

/// <summary>
/// The option groups, each a small list of toggles for the options screen.
/// </summary>
public static class OptionGroups
{
    /// <summary>GENERAL — the flat row.</summary>
    public static IReadOnlyList<SettingToggle> General(ClientSettings settings, OptionHooks hooks) =>
    [
        SettingToggle.AfterDefeat(settings, hooks.Saved),
        SettingToggle.Animation(settings, hooks.Animation, hooks.Saved),
        SettingToggle.AmigaAltKeys(settings, hooks.AmigaAltKeys, hooks.Saved),
        SettingToggle.AmigaGridOffText(settings, hooks.AmigaGridOffText, hooks.Saved),
        SettingToggle.RosterDeletes(settings, hooks.Saved),
        SettingToggle.AmigaFolder(settings, hooks.RunningAmigaFolder, hooks.Saved),
        SettingToggle.CheckUpdates(settings, hooks.Saved),
        .. (hooks.UpdateScreen is { } updateScreen
            ? new[] { SettingToggle.UpdateNow(updateScreen) }
            : Array.Empty<SettingToggle>()),
    ];

    /// <summary>
    /// Returns thirteen groups in a fixed order, from GENERAL through CONTROLLER, and builds fresh
    /// toggle lists on every call. AUTOMAP, SAVES and DEBUG take their whole list from a
    /// SettingToggle helper, and CHEATS spreads the PartyTools entries after its three single
    /// toggles. For CONTROLLER, any pad hook left null is replaced before it reaches Pad: Pads
    /// becomes an empty list, PadState returns default and ActivePad returns null. PadChoice is
    /// passed on as it stands.
    /// </summary>
    public static IReadOnlyList<OptionGroup> Build(ClientSettings settings, OptionHooks hooks) =>
    [
        new OptionGroup("GENERAL", General(settings, hooks)),
        new OptionGroup("DISPLAY",
        [
            SettingToggle.Scaling(settings, hooks.Scaling, hooks.Saved),
            SettingToggle.ShrinkToFit(settings, hooks.ShrinkToFit, hooks.Saved),
            SettingToggle.Font(settings, hooks.Font, hooks.Saved),
        ]),
        new OptionGroup("JOURNAL",
        [
            SettingToggle.Journal(settings, hooks.Journal, hooks.Saved),
        ]),
        new OptionGroup("CAMP",
        [
            SettingToggle.Fix(settings, hooks.Saved),
            SettingToggle.SpellSets(settings, hooks.Saved),
            SettingToggle.RestRememorise(settings, hooks.Saved),
        ]),
        new OptionGroup("COMBAT", [SettingToggle.WeaponSets(settings, hooks.Saved)]),
        new OptionGroup("INFO",
        [
            SettingToggle.CombatInfo(settings, hooks.Saved),
            // The party HUD as a settings-only view: no runtime HUD here.
            SettingToggle.PartyHud(settings, null, hooks.Saved),
        ]),
        new OptionGroup("AUTOMAP", SettingToggle.AutomapGroup(settings, hooks.Saved)),
        new OptionGroup("DIFFICULTY", [SettingToggle.Difficulty(settings, hooks.Saved)]),
        new OptionGroup("ITEMS",
        [
            SettingToggle.ItemDetails(settings, hooks.Saved),
            SettingToggle.SortItems(settings, hooks.Saved),
        ]),
        new OptionGroup("CHEATS",
        [
            SettingToggle.AutoIdentify(settings, hooks.Saved),
            SettingToggle.AutoAmmo(settings, hooks.Saved),
            SettingToggle.QuickOff(settings, hooks.Saved),
            .. SettingToggle.PartyTools(settings, hooks.Saved),
        ]),
        new OptionGroup("SAVES", SettingToggle.SaveOptions(settings, hooks.Saved)),

        new OptionGroup("DEBUG", SettingToggle.DebugGroup(settings, hooks.Debug, hooks.Saved)),

        // CONTROLLER: which pad the game reads.
        new OptionGroup("CONTROLLER",
        [
            SettingToggle.Pad(
                settings,
                hooks.Pads ?? (() => Array.Empty<PadInfo>()),
                hooks.PadState ?? (_ => default),
                hooks.ActivePad ?? (() => null),
                hooks.PadChoice,
                hooks.Saved),
        ]),
    ];
}
