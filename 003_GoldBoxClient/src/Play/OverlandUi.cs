using GoldBox.Client.Input;
using GoldBox.Core.Explore;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

/// <summary>The overland in the viewport and its commands: drawing, the keys, and the click map.</summary>
public static class OverlandUi
{
    /// <summary>The overland's position on the viewport.</summary>
    public const int ViewX = 8, ViewY = 8;

    /// <summary>Whether the loaded game's overland is shown.</summary>
    public static bool Shown(PorGame game) => Overland.Shown(game.Memory);

    /// <summary>Whether the overland's commands are current.</summary>
    public static bool Commands(PorGame game) => Overland.Commands(game.Memory);

    /// <summary>The command list minus its first entry.</summary>
    public static string[] CommandLine(string[] threeD) => threeD.Length > 1 ? threeD[1..] : threeD;

    /// <summary>Whether the player's view shows a boxed picture: a picture other
    /// than a sprite, or an overlay without a picture.</summary>
    public static bool Boxed(ClientPlayer player)
        => player.ViewPicture is { Kind: not ViewPictureKind.Sprite }
            || player.ViewPicture == null && player.ViewOverlay != null;

    // Blanks the 120x120 picture area.
    public static void Blank(IndexedFrame f) => f.FillRect(ViewX, ViewY, 120, 120, 0);

    /// <summary>The travel step for a held movement key, checked before the commands.</summary>
    public static AreaCommand? Travel(ActionInput input) => input.Pressed(GameAction.Forward) ? AreaCommand.TravelForward
        : input.Pressed(GameAction.TurnRight) ? AreaCommand.TravelRight
        : input.Pressed(GameAction.TurnAround) ? AreaCommand.TravelBack
        : input.Pressed(GameAction.TurnLeft) ? AreaCommand.TravelLeft : null;

    // The tile column the overland is drawn from.
    public static int? Column(PorGame game) => game.Content.OverlandColumn(game.Memory.ViewMode - 2 + 25);

    /// <summary>The movement a click on the 120x120 overland panel asks for: the
    /// direction from the marker's 24x24 cell, none on the cell itself or outside
    /// the panel.</summary>
    public static GameAction? Click(PorGame game, int x, int y)
    {
        // These are panel coordinates; the map starts 8 pixels in on each axis.
        int x0 = x - ViewX, y0 = y - ViewY;
        if (x0 < 0 || y0 < 0 || x0 >= 120 || y0 >= 120) return null;
        (int px, int py) = Overland.Position(game.Memory);
        (int cellX, int cellY) = Overland.MarkerCell(Column(game) ?? 0, px, py);
        // This is the offset from the marker cell's centre; cell (2,1) is centred at (60, 36).
        int dx = x0 - (cellX * 24 + 12), dy = y0 - (cellY * 24 + 12);
        // A click within 12 pixels of the centre on both axes falls in the marker's own cell.
        if (Math.Abs(dx) < 12 && Math.Abs(dy) < 12) return null;
        // Ties go to the horizontal, so dx 30 with dy -30 turns right. Below the marker is
        // TurnAround and above it is Forward.
        if (Math.Abs(dx) >= Math.Abs(dy)) return dx > 0 ? GameAction.TurnRight : GameAction.TurnLeft;
        return dy > 0 ? GameAction.TurnAround : GameAction.Forward;
    }

    /// <summary>Draws the overland and its marker on the picture area; false
    /// without an overland map or column.</summary>
    public static bool Draw(IndexedFrame f, PorGame game, OverlandArt art)
    {
        // Nothing is drawn when the map or the column for the view mode is missing.
        if (game.Content.Overland() is not { } map || Column(game) is not { } col) return false;
        art.Art.Draw(f, ViewX, ViewY, game.Loop, map, col);
        return true;
    }
}
