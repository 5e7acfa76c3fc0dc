namespace GoldBox.Client.Play;

/// <summary>
/// The party menu's rows in menu order (hotkeys CDMTVARLSBE); the number is the row index
/// PartyMenu.Enabled and the program's menu texts use, and the name the label without them.
/// </summary>
public enum PartyMenuItem
{
    Create,
    Drop,
    ModifySet,
    Train,
    View,
    Add,
    Remove,
    Load,
    SaveGame,
    Start,
    QuitGame,
}
