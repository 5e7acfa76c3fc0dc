/*
 * Holds one optional row and one skip count for each of the 256 byte opcodes, copying both lists
 * when it is built. The constructor also computes MisSkips: the handled opcodes whose skip count
 * differs from their row's FixedCount. Name uses the row's mnemonic first, then the unhandled-name
 * map, then OP_ followed by two hex digits.
 */
namespace GoldBox.Core.Ecl.Profiles;

/// <summary>
/// The whole table in one value: the row for each opcode a handler may trust, and how many
/// bytes skip whenever a condition fails.
/// </summary>
public sealed class EclOpcodeTable
{
    private readonly EclOpcodeInfo?[] _rows;
    private readonly int[] _skip;
    private readonly IReadOnlyDictionary<byte, string> _unhandledNames;

    public EclOpcodeTable(
        IReadOnlyList<EclOpcodeInfo?> rows,
        IReadOnlyList<int> ifSkip,
        IReadOnlyDictionary<byte, string>? unhandledNames = null)
    {
        // Both lists need exactly 256 entries, so that any byte is a valid index.
        if (rows.Count != 256 || ifSkip.Count != 256)
        {
            throw new ArgumentException("an opcode table has 256 rows and 256 skip counts");
        }

        _rows = [.. rows];
        _skip = [.. ifSkip];
        _unhandledNames = unhandledNames ?? new Dictionary<byte, string>();

        var list = new List<byte>();
        list.AddRange(Enumerable.Range(0, 256).Select(i => (byte)i).Where(op =>
        {
            var row = _rows[op];
            return row is not null && _skip[op] != row.FixedCount;
        }));
        MisSkips = list.AsReadOnly();
    }

    public EclOpcodeInfo? Get(byte op) => _rows[op];
    public bool IsHandled(byte op) => _rows[op] is not null;
    public int SkipCount(byte op) => _skip[op];
    public string Name(byte op) => _rows[op]?.Mnemonic ?? (_unhandledNames.TryGetValue(op, out var n) ? n : $"OP_{op:X2}");

    public IReadOnlyList<byte> MisSkips { get; }
}
