namespace GoldBox.Characters;

/// <summary>The names of character codes — race, class, alignment, status,
/// sex and money — each table in code order, a code being its name's
/// position. A code a table does not name is written <c>code-&lt;n&gt;</c>.</summary>
public static class CharacterTerms {
   /// <summary>
   /// A code past either end gets a name instead of throwing. Races has 21 entries, so Name(Races,
   /// 21) gives "code-21".
   /// </summary>
   public static string Name(IReadOnlyList<string> terms, int code)
         => code < 0 || code >= terms.Count ? $"code-{code}" : terms[code];

   /// <summary>The code a name stands for — its position in the table, or a
   /// position written out as a name nothing in the table carries
   /// (<c>code-14</c>): the same <c>code-&lt;n&gt;</c> form <see cref="Name"/>
   /// writes for a code the table doesn't name, so a character carrying one
   /// can be carried back out unchanged. -1 when the name neither stands in
   /// the table nor has that form.</summary>
   public static int Code(IReadOnlyList<string> terms, string? name) {
      if (name is null) return -1;
      // The table is searched first, with ordinal, case-sensitive comparison, so "Elf" is not
      // "elf".
      for (var k = 0; k < terms.Count; k++) if (terms[k] == name) return k;
      // "code-21" in Races gives back 21, which round-trips Name's output for an unnamed code.
      return name.StartsWith("code-", StringComparison.Ordinal) && int.TryParse(name.AsSpan(5), out var n) ? n : -1;
   }

   /// <summary>The races, in code order.</summary>
   public static IReadOnlyList<string> Races { get; } = [
      "monster", "dwarf", "elf", "gnome", "half-elf", "halfling", "half-orc", "human",
      "silvanesti-elf", "qualinesti-elf", "kagonesti-elf", "half-qualinesti-elf",
      "mountain-dwarf", "hill-dwarf", "kender", "terran", "martian", "venusian",
      "mercurian", "tinker", "desert-runner"];

   /// <summary>The fourteen classes, in code order.</summary>
   public static IReadOnlyList<string> Classes { get; } = [
      "cleric", "druid", "fighter", "paladin", "ranger", "magic-user", "thief", "monk",
      "knight", "rocketjock", "medic", "warrior", "engineer", "rogue"];

   /// <summary>
   /// Each name's position is its code, so reordering or inserting into any of these tables changes
   /// what every stored code means.
   /// </summary>
   public static IReadOnlyList<string> Alignments { get; } = [
      "lawful-good", "lawful-neutral", "lawful-evil", "neutral-good", "true-neutral",
      "neutral-evil", "chaotic-good", "chaotic-neutral", "chaotic-evil"];

   public static IReadOnlyList<string> Statuses { get; } =
      ["okay", "animated", "removed", "fled", "unconscious", "dying", "dead", "petrified", "gone"];

   /// <summary>
   /// Only codes 0 and 1 are named. Any other code comes out as code-&lt;n&gt;.
   /// </summary>
   public static IReadOnlyList<string> Genders { get; } = ["male", "female"];

   /// <summary>The coin names, in code order.</summary>
   public static IReadOnlyList<string> Money { get; } = [
      "copper", "silver", "electrum", "gold", "platinum", "gems", "jewelry", "steel",
      "bronze", "credits"];
}
