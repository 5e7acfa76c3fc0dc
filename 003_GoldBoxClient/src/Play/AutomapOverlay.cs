namespace GoldBox.Client.Play;

/// <summary>What the automap draws over its squares: nothing, the event numbers or the notes.</summary>
public enum AutomapOverlay
{
    None,
    Events,
    Notes,
}
