namespace GoldBox.Data.Por.Dosbox;

/// <summary>An action recorded during a capture.</summary>
public abstract record CaptureAction;
