namespace GoldBox.Client.Play;

/// <summary>Action numbers of a list page's answer (<see cref="ListAnswer.Action"/>).</summary>
public static class ListPageAction
{
    /// <summary>The first word of the menu left of the list (BUY, TAKE, ...): a row was picked with it.</summary>
    public const int LeftSideMenu = 0;
}
