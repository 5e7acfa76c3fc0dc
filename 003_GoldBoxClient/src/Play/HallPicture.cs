namespace GoldBox.Client.Play;

/// <summary>How the training hall's picture is shown: over the whole screen, not at all, or under its list.</summary>
public enum HallPicture
{
    None,
    Whole,
    UnderList,
}
