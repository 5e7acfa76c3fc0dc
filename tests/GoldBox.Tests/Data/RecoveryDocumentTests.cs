using GoldBox.Data.Module;

namespace GoldBox.Tests.Data;

/// <summary>The Amiga overland recovery document read back into tables.</summary>
public class RecoveryDocumentTests
{
    private static AmigaOverlandRecoveryDocument Doc(int pans) => new()
    {
        ListA = [1, 2], ListB = [3], Map = [.. Enumerable.Range(0, 16)],
        First = [0, 1], Last = [2, 3], Pan = [.. Enumerable.Range(0, pans).Select(p => new[] { p, p + 1 })],
        GeneratorHigh = [.. Enumerable.Range(16, 16)], GeneratorLow = [.. Enumerable.Range(32, 16)],
    };

    [Fact]
    public void Tables_without_a_pan_frame_are_refused() => Assert.Null(Doc(0).ToTables());
}
