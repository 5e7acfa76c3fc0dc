namespace GoldBox.Client.Screens;

/// <summary>What a screen may ask of the window that holds the screen stack.</summary>
public interface IScreenHost
{
    /// <summary>Puts a screen over the current one.</summary>
    void Push(IScreen screen);

    /// <summary>Goes back to the screen below.</summary>
    void Pop();

    /// <summary>Drops the whole stack for this screen.</summary>
    void Replace(IScreen screen);

    /// <summary>Ends the client.</summary>
    void Quit();

    /// <summary>Writes the player's key and button bindings out.</summary>
    void SaveBindings();
}
