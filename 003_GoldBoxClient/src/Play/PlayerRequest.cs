namespace GoldBox.Client.Play;

/// <summary>Something the game asks of the player.</summary>
public abstract record PlayerRequest;
