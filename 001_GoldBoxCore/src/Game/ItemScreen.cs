using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// One row of the inventory list: the view it sits in and the item in it.
/// </summary>
public readonly record struct ItemChoice(ItemsEntry Entry, byte[] Item);

/// <summary>
/// User choices for the inventory and loot screens. The original interleaves
/// these with drawing, so the engine asks and the front-ends answer.
/// </summary>
public interface IItemScreenChooser
{
    /// <summary>Inventory only: the item view to show; Exit cancels.</summary>
    ViewEntry ChooseView(EclCharacter c, IReadOnlyList<ViewEntry> entries);

    /// <summary>Inventory: the item to use ends the screen, <c>DoAction(18)</c> drops
    /// the first list item. Loot (entries and items null): <c>SplitGold</c>,
    /// anything else ends it.</summary>
    ItemChoice ChooseItem(EclCharacter c, IReadOnlyList<ItemsEntry> entries,
        IReadOnlyList<byte[]> items);

    /// <summary>Whether dropping the currently selected item drops a whole group.</summary>
    bool ConfirmDrop(EclCharacter c, byte[] item) => false;

    /// <summary>Scrolls the magic-user cannot learn still ask before they are read.</summary>
    bool ConfirmLoseScroll(EclCharacter c, byte[] scroll) => false;

    /// <summary>Split within a group: the row and the amount taken; null cancels.</summary>
    (int Row, ushort Amount)? ChooseCoins(EclCharacter c, IReadOnlyList<int> kinds) => null;

    /// <summary>Closes the inventory screen to ask for the scroll's spell.</summary>
    int ChooseScrollSpell(EclCharacter c, byte[] scroll) => 0;

    /// <summary>A magic item's throw from Use/Repeat (NotWorth.md 2.38): the targets to
    /// feed magic_effect and the return-trip cell; null cancels back to the icon menu.
    /// The original opens the standard attack picker, which calls DoAction(9).</summary>
    (IReadOnlyList<EclCharacter> Targets, (int X, int Y)? Where)? AimItem(Fight fight,
        EclCharacter user, int spell) => null;

    /// <summary>The touched item's reaction (FUN_0001cb08): the activation sound and the
    /// combat message.</summary>
    void Notice(ItemNotice notice, EclCharacter c, byte[] item)
    {
    }
}
