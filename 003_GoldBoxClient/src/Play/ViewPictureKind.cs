namespace GoldBox.Client.Play;

/// <summary>What a picture in the view window is: a head-and-body portrait, a scene picture or a sprite.</summary>
public enum ViewPictureKind
{
    Portrait,
    Picture,
    Sprite,
}
