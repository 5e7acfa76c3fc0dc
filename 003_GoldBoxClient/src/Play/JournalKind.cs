namespace GoldBox.Client.Play;

/// <summary>What a journal entry points at: a proclamation, a tavern tale or a numbered entry.</summary>
public enum JournalKind
{
    Entry,
    Proclamation,
    TavernTale,
}
