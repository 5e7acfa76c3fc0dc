namespace GoldBox.Characters;

public sealed partial class PorCharacterCodec
{
    /// <summary>The class-code byte of a class list: its index in <see cref="ClassCodes"/>,
    /// whatever order the list names the classes in. No classes give <see cref="MonsterClass"/>;
    /// a combination the record cannot hold throws FormatException.</summary>
    public static byte ClassCode(List<string> classes)
    {
        for (var code = 0; code < ClassCodes.Count; code++)
            if (ClassCodes[code].Length == classes.Count && ClassCodes[code].All(classes.Contains))
                return (byte)code;
        throw new FormatException($"{string.Join("/", classes)} is not a class combination a record holds");
    }
}
