using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Screens;
using GoldBox.Core.Explore;
using Microsoft.Xna.Framework.Input;

namespace GoldBox.Client;

/// <summary>The runtime settings the options menu reaches, written by whatever
/// applies them. A hook left null is simply not offered.</summary>
public sealed class OptionHooks
{
    /// <summary>Builds the screen anew for a font just chosen.</summary>
    public Func<TextFont, IScreenHost, IScreen>? UpdateScreen { get; init; }

    /// <summary>The round's animation speed, as chosen from the menu.</summary>
    public Action<AnimationSpeed>? Animation { get; init; }

    /// <summary>Turns the Amiga's alternative keys on or off.</summary>
    public Action<bool>? AmigaAltKeys { get; init; }

    /// <summary>Turns the Amiga's grid-off text on or off.</summary>
    public Action<bool>? AmigaGridOffText { get; init; }

    /// <summary>An originals folder to read the Amiga loose files from.</summary>
    public string? RunningAmigaFolder { get; init; }
    public Action<bool>? Font { get; init; }
    public Action<bool>? Journal { get; init; }
    public Action<bool>? Debug { get; init; }
    public Action<FrameScaling>? Scaling { get; init; }
    public Action<bool>? ShrinkToFit { get; init; }
    /// <summary>
    /// Pads, PadState and ActivePad are read by the menu, not written. They let it list controllers
    /// and show which one drives the game.
    /// </summary>
    public System.Func<IReadOnlyList<PadInfo>>? Pads { get; init; }
    public System.Func<int, GamePadState>? PadState { get; init; }
    public System.Func<int?>? ActivePad { get; init; }
    public Action<PadChoice>? PadChoice { get; init; }
    /// <summary>
    /// Called after settings were saved.
    /// </summary>
    public Action? Saved { get; init; }
}
