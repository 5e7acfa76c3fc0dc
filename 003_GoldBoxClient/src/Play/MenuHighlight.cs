using GoldBox.Core.Ecl;

namespace GoldBox.Client.Play;

/// <summary>The menu cursor line and the top of a scrolled list, kept in one place.</summary>
public sealed class MenuHighlight {
    /// <remarks>The DOS list is rooted at 1.</remarks>
    public const int DosListTop = 1;

    /// <summary>The Amiga list is rooted at 0.</summary>
    public const int AmigaListTop = 0;

    public int Index { get; set; }

    public int ListTop { get; set; } = DosListTop;

    /// <summary>Keeps the cursor unless it is past the end of a list of <paramref name="count"/>
    /// lines.</summary>
    public int Start(int count) {
        // With a count of 0 the cursor always goes back to 0.
        if (Index >= count) {
            Index = 0;
        }

        return Index;
    }

    public void ItemList() => Index = 0;

    /// <summary>
    /// Puts the cursor on the second line.
    /// </summary>
    public void YesNo() => Index = 1;

    /// <summary>
    /// An empty list leaves the top where it was.
    /// </summary>
    public int ListEntered(int position, int count) {
        if (count > 0) {
            ListTop = EnterList(ListTop, position, count);
        }

        return ListTop;
    }

    public void ListPaged(int top) => ListTop = top;

    /// <summary>The top never sits below the position, and is reset when it lies past the list's
    /// end.</summary>
    public static int EnterList(int top, int position, int count) {
        // Top 5 with position 3 gives 3. A top equal to the count is kept; only one past it resets
        // to 0.
        if (top > position) {
            top = position;
        }

        if (top > count) {
            top = 0;
        }

        return top;
    }

    /// <summary>A chosen entry sets the cursor; a negative answer leaves it.</summary>
    public void Chosen(int entry) {
        if (entry >= 0) {
            Index = entry;
        }
    }
}
