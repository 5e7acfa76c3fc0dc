namespace GoldBox.Client.Play;

/// <summary>The picture animations' pace, slowest to instant; the order the setting steps through.</summary>
public enum AnimationSpeed
{
    Slowest,
    Slower,
    Original,
    Faster,
    Fastest,
    Instant,
}
