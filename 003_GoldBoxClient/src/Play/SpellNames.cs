/*
 * Looks up spell names by 1-based id, from a given list or PorSpellNames.Scan of an image; ids
 * outside 1..Count give null.
 */
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

public sealed class SpellNames
{
    private readonly IReadOnlyList<string> _names = Array.Empty<string>();

    public SpellNames() { }

    public SpellNames(IReadOnlyList<string>? names) => _names = names ?? Array.Empty<string>();

    public SpellNames(byte[] image) => _names = PorSpellNames.Scan(image);

    public int Count => _names.Count;

    public string this[int id] => id < 1 || id > _names.Count ? null! : _names[id - 1];
}
