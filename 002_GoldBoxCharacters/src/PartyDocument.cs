namespace GoldBox.Characters;

/// <summary>The characters a party is made of.</summary>
public sealed record PartyDocument {
   /// <summary>
   /// ReadParty refuses any other value, so changing this stops existing party files from loading.
   /// </summary>
   public const string CurrentFormat = "goldbox-party/1";
   public string Format { get; init; } = CurrentFormat;
   public required string Name { get; init; }
   public List<CharacterDocument> Members { get; init; } = [];
}
