namespace GoldBox.Client.Play;

/// <summary>Values of the mode byte a save holds (PorGame.LoadedInterfaceState).</summary>
public static class LoadedInterface
{
    /// <summary>Saved at the party menu, before the adventure (the Labyrinth) is entered: the load stays on the menu.</summary>
    public const byte Labyrinth = 0;
}
