using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

// Creating a new character: race, gender, class and alignment are picked, the
// six attributes rolled to the race's ranges and the class's minimums, the age
// worked out and the hit points rolled.
public sealed class CharacterCreation
	{
	// The creature fields this character creation uses.
	public static readonly CreatureRef Name = CreatureField.Name;
	public static readonly CreatureRef Abilities = CreatureField.Abilities;
	public static readonly CreatureRef ExceptionalStrength = CreatureField.StrengthExceptional;
	public static readonly CreatureRef Thac0Base = CreatureField.Thac0Base;
	public static readonly CreatureRef Race = CreatureField.Race;
	public static readonly CreatureRef Class = CreatureField.Class;
	public static readonly CreatureRef Age = CreatureField.Age;
	public static readonly CreatureRef HpMax = CreatureField.HpMax;
	public static readonly CreatureRef KnownBase = CreatureField.SpellsKnown.PastEnd;
	public static readonly CreatureRef IconFootprint = CreatureField.Size;
	public static readonly CreatureRef MovementBase = CreatureField.MovementBase;
	public static readonly CreatureRef LevelHighest = CreatureField.LevelHighest;
	public static readonly CreatureRef Gold = CreatureField.Money + 6;
	public static readonly CreatureRef Levels = CreatureField.Levels;
	public static readonly CreatureRef Gender = CreatureField.Gender;
	public static readonly CreatureRef Alignment = CreatureField.Alignment;

	// The base attack: number of attacks, dice and sides.
	public static readonly CreatureRef PrimaryAttacks = CreatureField.BaseAttacks; // the number of attacks
	public static readonly CreatureRef PrimaryDice = CreatureField.BaseDice;       // the dice
	public static readonly CreatureRef PrimarySides = CreatureField.BaseSides;     // the sides

	public static readonly CreatureRef AcBase = CreatureField.AcBase;
	public static readonly CreatureRef StrengthBonus = CreatureField.StrBonusAllowed;
	public static readonly CreatureRef RandomByte = CreatureField.RandomByte;
	public static readonly CreatureRef Usable = CreatureField.ItemUsability;
	public static readonly CreatureRef HpRolled = CreatureField.HpRolled;
	public static readonly CreatureRef ClericSlot1 = CreatureField.ClericSlots;
	public static readonly CreatureRef MageSlot1 = CreatureField.MageSlots;
	public static readonly CreatureRef PortraitHead = CreatureField.PortraitHead;
	public static readonly CreatureRef PortraitBody = CreatureField.PortraitBody;
	public static readonly CreatureRef IconHead = CreatureField.IconHead;
	public static readonly CreatureRef IconBody = CreatureField.IconBody;
	public static readonly CreatureRef IconSize = CreatureField.IconSize;

	// The six icon colours start here.
	public static readonly CreatureRef IconColours = CreatureField.IconColours;
	public static readonly CreatureRef Status = CreatureField.Status;
	public static readonly CreatureRef InPlay = CreatureField.InPlay;
	public static readonly CreatureRef HpCurrent = CreatureField.Hp;

	// The races a character may be.
	public static readonly IReadOnlyList<int> RaceCodes = [1, 2, 3, 4, 5, 7];

	// Strength, Intelligence, Wisdom, Dexterity, Constitution, Charisma.
	public const int Str = 0, Int = 1, Wis = 2, Dex = 3, Con = 4, Cha = 5;

  // Whether a class code is one of the multi-classes that include a cleric.
  public static bool IsClericMulti(int code) => code >= 8 && code <= 12;

  // The character being made.
  public EclCharacter Character { get; }

  public CharacterCreation(CreationTables tables, Func<ushort, ushort> random)
    {
    _t = tables;
    _random = random;
    Character = new EclCharacter(null, 285, null);
    // the six icon colours, each a table nibble in both halves, the upper one lifted by 8
    for (int k = 1; k <= 6; k++)
      {
      int c = tables.At(CreationTables.IconColours + k);
      // Adding binds before shifting, so this is ((c + 8) << 4) + c. A table value of 3 gives
      // 0xB3.
      Character[IconColours - 1 + k] = (byte) ((c + 8 << 4) + c);
      }
    Character[AcBase] = 50;
    Character[Thac0Base] = 40;
    Character[Status] = 0;
    Character[InPlay] = 1;
    Character[PortraitHead] = 1;
    Character[PortraitBody] = 1;
    Character[IconFootprint] = 1;
    Character[RandomByte] = (byte) random(256);
    }

  // Take a race, setting the size its icon is drawn at and the effects it carries.
  public void PickRace(int race)
    {
    var c = Character;
    c[Race] = (byte) race;
    byte[] effects = race switch
      {
      5 => [90, 97],
      1 => [90, 97, 26, 47],
      3 => [97, 18, 47, 48],
      2 => [107],
      4 => [124],
      _ => [],
      };
    c[IconSize] = race switch
      {
      1 or 3 or 5 => 1,
      _ => 2,
      };
    foreach (byte code in effects) EffectHandlers.AddEffect(c, code, 0, 255, false);
    }

  public void PickGender(int gender) => Character[Gender] = (byte) gender;

  // The classes the chosen race may be: byte one is how many follow it.
  public IReadOnlyList<int> ClassChoices() => ClassesFor(_t, Character[Race]);

  // The classes a race may be, straight off its table entry.
  public static IReadOnlyList<int> ClassesFor(CreationTables t, int race)
    {
    // Each race's entry is twelve bytes: a count, then up to eleven class codes. Race 1 reads its
    // count at 15907 and its classes from 15908 on.
    int n = t.At(15900 - 5 + 12 * race);
    int[] classes = new int[n];
    for (int i = 1; i <= n; i++) classes[i - 1] = t.At(15900 - 5 + 12 * race + i);
    return classes;
    }

  // The single classes a choice stands for: a pure class answers for itself,
  // a multi-class for two or three.
  public static IReadOnlyList<int> BaseClasses(int code) => code switch
    {
    <= 7                   => [code],
    8                      => [0, 2],
    9                      => [0, 2, 5],
    10                     => [0, 4],
    11                     => [0, 5],
    12                     => [0, 6],
    13                     => [2, 5],
    14                     => [2, 6],
    15                     => [2, 5, 6],
    16                     => [5, 6],
    _                      => [],
    };

  // Take a class: first level in each of its base classes, the thief skills,
  // the best THAC0, the items it may use and the saving throws.
  public void PickClass(int code)
    {
    var c = Character;
    c[Class] = (byte) code;
    c[LevelHighest] = 1;
    foreach (int cls in BaseClasses(code)) c[Levels + cls] = 1;
    // a thief's skills are worked out from its level
    if ((sbyte) c[Levels + 6] > 0)
      LevelStats.ThiefSkillsOf(c, _t.Levels);
    c[Usable] = 0;
    c[Thac0Base] = 0;
    for (int i = 0; i <= 7; i++)
      {
      int lvl = (sbyte) c[Levels + i];
      if (lvl <= 0) continue;
      byte thac0 = _t.Levels.At(_t.Levels.Thac0 + i * 11 + lvl);
      if (thac0 > c[Thac0Base]) c[Thac0Base] = thac0;
      c[Usable] += _t.At(CreationTables.Usability + i);
      }
    LevelStats.SavingThrows(c, _t.Levels);
    }

  // The alignments the chosen class may hold, off its own table entry.
  public IReadOnlyList<int> AlignmentChoices() => AlignmentsFor(_t, Character[Class]);

  public static IReadOnlyList<int> AlignmentsFor(CreationTables t, int code)
    {
    // Each class's entry is ten bytes: a count, then up to nine alignments. Class 2 reads its
    // count at 16379.
    int n = t.At(16365 - 6 + 10 * code);
    int[] alignments = new int[n];
    for (int i = 1; i <= n; i++) alignments[i - 1] = t.At(16365 - 6 + 10 * code + i);
    return alignments;
    }

  // The alignment taken, and the age beyond it: the race's start plus a throw.
  public void PickAlignment(int alignment)
    {
    var c = Character;
    c[Alignment] = (byte) alignment;
    int race = (sbyte) c[Race];
    // Four bytes per class and 28 per race: a starting-age word, then the count and the sides of
    // the dice thrown on top of it.
    int Entry(int cls) => CreationTables.StartingAge + race * 28 + cls * 4;
    switch ((sbyte) c[Class])
      {
      case <= 7:
        {
        int e = Entry((sbyte) c[Class]);
        byte jump = FightRules.Dice(_random, _t.At(e + 2), _t.At(e + 3));
        c.SetWord(Age, (ushort) (jump + _t.Word(e)));
        break;
        }
      default:
        // a multi-class takes the full throw on the table of one of its classes
        int? first = ((sbyte) c[Class]) switch
          {
          8 or 9 or 10 or 11 or 12 => 0,
          13 or 15 or 16 => 5,
          14 => 2,
          _ => null,
          };
        // A class code with no entry here leaves the age as it was.
        if (first is int s)
          {
          int e = Entry(s);
          // This takes the most the dice can give, count times sides, so two six-sided dice add
          // 12.
          c.SetWord(Age, (ushort) (_t.Word(e) + _t.At(e + 2) * _t.At(e + 3)));
          }
        break;
      }
    }

  /// <summary>
  /// Words 1 to 4 of the race's ten-byte age table are the steps Older compares against. The age
  /// must lie above a step, not on it.
  /// </summary>
  private ushort AgeStep(int k) => _t.Word(CreationTables.AgeSteps + Character[Race] * 10 + 2 * k);
  private bool Older(int k) => AgeStep(k) < Character.Word(Age);

  /// <summary>
  /// Sixteen bytes a race. Strength's minimum is at 0 or 1 and its maximum at 2 or 3, by gender.
  /// The exceptional-strength cap is at 4 or 5. A minimum and maximum pair for each other attribute
  /// follows from 6.
  /// </summary>
  private byte RaceMin(int field) => _t.At(CreationTables.RaceLimits + Character[Race] * 16 + field);
  /// <summary>
  /// Six minimums a class, in attribute order.
  /// </summary>
  private byte ClassMin(int stat) => _t.At(CreationTables.ClassMinimums + Character[Class] * 6 + stat);

  private readonly CreationTables _t;
  private readonly Func<ushort, ushort> _random;

  // Each attribute is the best of six throws of 3d6, moved by age and held to
  // the race's range and the class's minimum; then the hit points, gold and
  // first spells.
  public void Roll(BaseItemTable items)
    {
    var c = Character;
    c[ExceptionalStrength] = 0;
    for (int k = 0; k <= 5; k++)
      {
      var ab = Abilities + k;
      c[ab] = 0;
      for (int d = 0; d < 6; d++)
        {
        // Each throw is 3 to 18, and the highest of the six is kept.
        byte roll = FightRules.Dice(_random, 3, 6);
        if (c[ab] < roll) c[ab] = roll;
        }
      switch (k)
        {
        case Str:
          if (c[ab] > 0 && Older(1)) c[ab]++;
          if (c[ab] > 0 && Older(2)) c[ab]--;
          if (c[ab] > 0 && Older(3)) c[ab] -= 2;
          if (c[ab] > 0 && Older(4)) c[ab]--;
          // Gender picks the column: gender 0 reads bytes 0 and 2, gender 1 reads bytes 1 and 3.
          Clamp(ab, RaceMin(c[Gender]), RaceMin(2 + c[Gender]), ClassMin(k));
          // Exceptional strength is thrown only for a strength of exactly 18 after clamping, with
          // a nonzero level at index 2. It is capped by race and gender.
          if (c[ab] == 18 && c[Levels + 2] > 0)
            {
            c[ExceptionalStrength] = (byte) (_random(100) + 1);
            byte capped = RaceMin(4 + c[Gender]);
            if (capped < c[ExceptionalStrength]) c[ExceptionalStrength] = capped;
            }
          break;
        case Int:
          if (Older(2)) c[ab]++;
          if (Older(4)) c[ab]++;
          Clamp(ab, RaceMin(6), RaceMin(7), ClassMin(k));
          break;
        case Wis:
          // Wisdom loses one until the age passes the first step, and gains one past each later
          // step.
          if (!Older(1)) c[ab]--;
          if (Older(2)) c[ab]++;
          if (Older(3)) c[ab]++;
          if (Older(4)) c[ab]++;
          Clamp(ab, RaceMin(8), RaceMin(9), ClassMin(k));
          // This runs after the clamp, so a cleric multi-class keeps 13 wisdom even above the
          // race's maximum.
          if (c[ab] < 13 && IsClericMulti(c[Class])) c[ab] = 13;
          break;
        case Dex:
          if (Older(3)) c[ab] -= 2;
          if (Older(4)) c[ab]--;
          Clamp(ab, RaceMin(10), RaceMin(11), ClassMin(k));
          break;
        case Con:
          if (Older(2)) c[ab]--;
          if (Older(3)) c[ab]--;
          if (Older(4)) c[ab]--;
          Clamp(ab, RaceMin(12), RaceMin(13), ClassMin(k));
          break;
        case Cha:
          Clamp(ab, RaceMin(14), RaceMin(15), ClassMin(k));
          break;
        }
      }

    c[HpCurrent] = c[HpMax];
    c[PrimaryAttacks] = 2;
    c[PrimaryDice] = 1;
    c[PrimarySides] = 2;
    c[StrengthBonus] = 1;
    c[MovementBase] = 12;
    byte hp = 0;
    byte first = 0;
    for (int i = 0; i <= 7; i++)
      {
      if ((sbyte) c[Levels + i] <= 0) continue;
      if (i == 0) c[ClericSlot1] = 1;
      else if (i == 5) c[MageSlot1] = 1;
      // This throw only sets the gold; the hit points are thrown again below.
      hp += FightRules.Dice(_random, _t.At(17000 - 5 + 2 * i), _t.At(17000 - 5 + 2 * i + 1));
      first++;
      // a cleric knows every first-level cleric spell from the start and a mage four
      if (i == 0)
        {
        // This needs the wisdom rolled above.
        LevelStats.WisdomBonus(c);
        for (int s = 1; s <= 56; s++)
          {
          int spellTable = _t.Levels.SpellTable + s * 16;
          // Spell entries are sixteen bytes each, for spells 1 to 56. A spell is marked known when
          // its bytes 0 and 1 hold 0 and 1.
          if (_t.Levels.At(spellTable) == 0 && _t.Levels.At(spellTable + 1) == 1)
            c[KnownBase + s] = 1;
          }
        }
      else if (i == 5)
        {
        foreach (int s in new[] {11, 18, 19, 21})
          c[KnownBase + s] = 1;
        }
      }
    // Gold is ten times the mean throw: throws of 7 and 9 over two classes give 80. At least one
    // class level is needed; with none, first is zero and this division throws.
    c.SetWord(Gold, (ushort) (hp * 10 / first));
    // A mask of 255 admits every class.
    c[HpRolled] = RollFirstLevelHp(c, 255);
    c[HpMax] = c[HpRolled];
    int bonuses = ConHpBonus(c);
    // With a negative bonus the result drops to 1 whenever the roll is no more than the penalty
    // plus the class count. A roll of 10 with -2 over two classes gives 4; a roll of 3 with -2
    // over one class gives 1.
    if (bonuses < 0)
      c[HpMax] = c[HpMax] > Math.Abs(bonuses) + first
        ? (byte) ((c[HpMax] + bonuses) / first) : (byte) 1;
    else
      c[HpMax] = (byte) ((c[HpMax] + bonuses) / first);
    c[HpCurrent] = c[HpMax];
    // This is divided only after HpMax has used the undivided sum.
    c[HpRolled] /= first;
    StatRecalc.Recalculate(c, items);
    }

  // Holds an attribute to the race's range, then raises it to the class's minimum.
  private void Clamp(CreatureRef at, byte min, byte max, byte classMin)
    {
    var c = Character;
    if (c[at] < min) c[at] = min;
    if (c[at] > max) c[at] = max;
    if (c[at] < classMin) c[at] = classMin;
    }

  // Throws the hit dice of each class the mask admits; at first level a throw
  // below two-thirds of the die is raised to it.
  public byte RollFirstLevelHp(EclCharacter c, byte mask)
    {
    byte total = 0;
    for (int i = 0; i <= 7; i++)
      {
      // A class counts only when its byte at 1502 shares a bit with the mask.
      if ((sbyte) c[Levels + i] <= 0 || (_t.At(CreationTables.ClassBits + i) & mask) == 0) continue;
      byte sides = _t.At(CreationTables.HpDiceSides + i);
      byte die = FightRules.Dice(_random, _t.At(CreationTables.HpDiceCount + i), sides);
      // This is integer two-thirds: a d8 floors at 5, a d10 at 6 and a d4 at 2. Only a class at
      // level 1 is raised.
      if (c[Levels + i] == 1 && die < sides * 2 / 3) die = (byte) (sides * 2 / 3);
      total += die;
      }
    return total;
  }

  // The HP to add or take off each level, from constitution
  public sbyte ConHpBonus(EclCharacter c) => ConHpBonus(_t, c);

  public static sbyte ConHpBonus(CreationTables t, EclCharacter c)
    {
    sbyte bonuses = 0;
    byte con = c[Abilities + Con];
    for (int level = 0; level <= 7; level++)
      {
      if ((sbyte) c[Levels + level] <= 0) continue;
      // The bonus is looked up by constitution and added once per class with a level, so a
      // two-class character gets it twice.
      bonuses += (sbyte) t.At(CreationTables.ConHp + con);
      if (con > 16 && c[Class] == 2) bonuses++; // class 2 takes one more above sixteen and another above seventeen
      if (con > 17 && c[Class] == 2) bonuses++;
      }
    return bonuses;
  }

  // A taken name, capped at fifteen characters
  public void SetName(string name)
    {
    if (string.IsNullOrEmpty(name)) throw new ArgumentException("a character needs a name", nameof(name));
    // Longer names keep their first fifteen characters. A null or empty name throws before
    // anything is set.
    Character.Name = name.Length > 15 ? name[..15] : name;
    }
  }

// Editing an existing character: the six attributes and the hit points, raised
// one step with the right arrow and lowered with the left, held to what race
// and class allow.
public sealed class CharacterModify
	{
	// The experience, the treasure-share flag and the fighter level the editor reads.
	public static readonly CreatureRef Experience = CreatureField.Experience;
	public static readonly CreatureRef TreasureShare = CreatureField.TreasureShare;
	public static readonly CreatureRef FighterLevel = CreatureField.Levels + 2;

	private static readonly CreatureRef Abilities = CharacterCreation.Abilities;
	private static readonly CreatureRef Exceptional = CharacterCreation.ExceptionalStrength;
	private static readonly CreatureRef HpMax = CharacterCreation.HpMax;
	private static readonly CreatureRef HpCurrent = CharacterCreation.HpCurrent;
	private static readonly CreatureRef Levels = CharacterCreation.Levels;

	public const int HpField = 6;
	public const int FieldCount = 7;
	private readonly CreationTables _t;
	private readonly BaseItemTable _items;
	private readonly byte _savedExceptional;
	private readonly byte _savedHp;

	public EclCharacter Character { get; }

	// Whether the character may be edited at all: one with experience may not
	public static bool CanModify(EclCharacter c) =>
		(c.Word(Experience) | c.Word(Experience + 2) << 16) <= 0;

  // The six abilities set aside
  private readonly byte[] _saved = new byte[6];

  public CharacterModify(CreationTables tables, BaseItemTable items, EclCharacter c)
    {
    _t = tables;
    _items = items;
    Character = c;
    StatRecalc.Recalculate(c, items);
    // These are taken after the recalculation, and Exit writes exactly these back.
    for (int i = 0; i < 6; i++) _saved[i] = c[Abilities + i];
    _savedExceptional = c[Exceptional];
    _savedHp = c[HpMax];
    // the cursor opens on the first ability
    Field = 0;
    }

  // The field the cursor stands on: 0 to 5 the attributes, 6 the hit points.
  public int Field { get; private set; }

  private byte Limit(int k) => _t.At(CreationTables.RaceLimits + Character[CharacterCreation.Race] * 16 + k);
  private byte ClassMin(int stat) => _t.At(CreationTables.ClassMinimums + Character[CharacterCreation.Class] * 6 + stat);

  // The race's range for a field; strength's depends on gender
  private (byte Min, byte Max) Limits(int i)
    {
    if (i == 0)
      {
      int g = Character[CharacterCreation.Gender];
      byte min = Limit(g), max = Limit(2 + g);
      return (min, max);
      }
    // The other attributes take pairs from 6 on, as Roll does: dexterity (3) reads bytes 10 and
    // 11.
    return (Limit(6 + (i - 1) * 2), Limit(7 + (i - 1) * 2));
    }

  // One key: move the cursor, lower or raise the field, or give up and put the
  // saved values back; Keep marks the character for treasure sharing
  public bool Press(ModifyKey key)
    {
    var c = Character;
    switch (key)
      {
      // The cursor wraps between 0 and 6 both ways.
      case ModifyKey.Down: Field = Field + 1 > 6 ? 0 : Field + 1; break;
      case ModifyKey.Up: Field = Field == 0 ? 6 : Field - 1; break;
      case ModifyKey.Left: Lower(); break;
      case ModifyKey.Right: Raise(); break;
      case ModifyKey.Exit:
        for (int i = 0; i < 6; i++) c[Abilities + i] = _saved[i];
        c[Exceptional] = _savedExceptional;
        c[HpMax] = _savedHp;
        c[HpCurrent] = c[HpMax];
        StatRecalc.Recalculate(c, _items);
        return true;
      }
    StatRecalc.Recalculate(c, _items);
    StatRecalc.Recalculate(c, _items);
    // Keep matches no case above, so it only recalculates, sets the share flag and returns true.
    // Every other key except Exit returns false.
    if (key != ModifyKey.Keep) return false;
    c[TreasureShare] = 1;
    return true;
  }

  // One step down: exceptional strength counts off before strength does, a
  // field below its floor returns to it, and the hit points keep to their minimum.
  private void Lower()
    {
    var c = Character;
    if (Field >= HpField)
      {
      c[HpMax]--;
      byte floor = HpMinimum(_t, c);
      if (floor > c[HpMax]) c[HpMax] = floor;
      c[HpCurrent] = c[HpMax];
      return;
      }
    var ab = Abilities + Field;
    c[ab]--;
    // Strength was already lowered, so it is put back while exceptional strength counts down.
    if (Field == 0 && c[Exceptional] > 0) { c[Exceptional]--; c[ab]++; return; }
    var (min, _) = Limits(Field);
    // A value below either floor goes to the race minimum.
    if (c[ab] < min || c[ab] < ClassMin(Field)) c[ab] = min;
    AfterChange(lowered: true);
  }

  // One step up: past its race's top, strength turns into exceptional strength
  // for a fighter, and the hit points keep to their maximum.
  private void Raise()
    {
    var c = Character;
    if (Field >= HpField)
      {
      c[HpMax]++;
      byte ceiling = HpMaximum(_t, c);
      if (ceiling < c[HpMax]) c[HpMax] = ceiling;
      c[HpCurrent] = c[HpMax];
      return;
      }
    var ab = Abilities + Field;
    c[ab]++;
    var (_, max) = Limits(Field);
    if (c[ab] > max)
      {
      // This needs the race's top to be 18. Exceptional strength grows by one up to the race and
      // gender cap, and strength stays at the top.
      if (Field == 0 && c[ab] > 18 && (sbyte) c[FighterLevel] > 0 && Limit(4 + c[CharacterCreation.Gender]) > c[Exceptional])
        c[Exceptional]++;
      c[ab] = max;
      }
    AfterChange(lowered: false);
  }

  // What a changed attribute sets off: wisdom resets the first cleric slot and
  // reworks the wisdom bonus; constitution holds the hit points within their
  // new range.
  private void AfterChange(bool lowered)
    {
    var c = Character;
    switch (Field)
      {
      case 2:
        // Any cleric slot count goes back to 1 before WisdomBonus reworks it.
        if (c[CharacterCreation.ClericSlot1] > 0) c[CharacterCreation.ClericSlot1] = 1;
        LevelStats.WisdomBonus(c);
        break;
      case 4:
        // After lowering, only the ceiling is checked; after raising, only the floor. Either way,
        // the current hit points follow the maximum.
        if (lowered)
          {
          byte ceiling = HpMaximum(_t, c);
          if (ceiling < c[HpMax]) c[HpMax] = ceiling;
          }
        else
          {
          byte floor = HpMinimum(_t, c);
          if (floor > c[HpMax]) c[HpMax] = floor;
          }
        c[HpCurrent] = c[HpMax];
        break;
      }
  }

  // A hit point sum with the constitution bonus, shared out over the classes;
  // one at the least when the bonus is negative
  static byte WithBonus(int sum, sbyte bonus, int classes) => bonus < 0
    ? (sum <= Math.Abs(bonus) + classes ? (byte) 1 : (byte) ((sum + bonus) / classes))
    : (byte) ((sum + bonus) / classes);

  // the least hit points the levels allow: one a level, and one more for classes 4 and 7
  public static byte HpMinimum(CreationTables t, EclCharacter c)
    {
    // For example, level 1 at indices 0 and 5 sums to 2 over two classes, before the bonus is
    // applied.
    byte sum = 0;
    byte classes = 0;
    for (int i = 0; i <= 7; i++)
      if ((sbyte) c[Levels + i] > 0)
        { sum += c[Levels + i]; classes++; if (i == 4 || i == 7) sum++; }
    return WithBonus(sum, CharacterCreation.ConHpBonus(t, c), classes);
  }

  // the most hit points the levels allow, each class's die times its level
  public static byte HpMaximum(CreationTables t, EclCharacter c)
    {
    byte sum = 0;
    byte classes = 0;
    for (int i = 0; i <= 7; i++)
      {
      int lvl = (sbyte) c[Levels + i];
      if (lvl <= 0) continue;
      classes++;
      // Level 2 at index 2 gives 20. Indices 4 and 7 count one level more, so level 1 at index 4
      // gives 16.
      sum += (byte) (i switch { 0 or 1 => lvl * 8, 2 or 3 => lvl * 10, 4 => (lvl + 1) * 8, 5 => lvl * 4, 6 => lvl * 6, _ => (lvl + 1) * 4 });
      }
    return WithBonus(sum, CharacterCreation.ConHpBonus(t, c), classes);
  }
}
