using GoldBox.Characters;
using GoldBox.Client;
using GoldBox.Data.Por;

internal partial class Program
{
    /// <summary>
    /// The rules the character manager checks characters against: those of the game folder the
    /// settings (or GOLDBOX_POR_DIR) name, with its item types. Null when no folder is set or its
    /// program cannot be read, and the manager then offers no check.
    /// </summary>
    private static IRulesCheck? CharacterSources()
    {
        string? dir = ClientSettings.Load().GameDirectory ?? Environment.GetEnvironmentVariable("GOLDBOX_POR_DIR");
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return null;
        try
        {
            var folder = new PorGameDirectory(dir);
            return PorProgramData.Open(folder) is { } program ? new PorRulesCheck(program, folder.ItemTypes()) : null;
        }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            Console.Error.WriteLine("rules check: " + ex.Message);
            return null;
        }
    }
}
