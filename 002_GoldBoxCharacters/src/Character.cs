namespace GoldBox.Characters;

/// <summary>
/// A status effect with a timer. The param is 0 when the effect
/// has no param.
/// </summary>
public sealed record CharacterEffect
{
  // The engine effect table.

  public required string Table { get; init; }

  // The effect itself.

  public int Id { get; init; }

  // Remaining minutes.

  public int Minutes { get; init; }

  // The effect parameter, 0 when there is none.

  public int Param { get; init; }

  /// <summary>
  /// Not required and has no initialiser, so it is false unless set.
  /// </summary>
  public bool RemoveCallsHandler { get; init; }

  // The bytes as stored on disk.

  public byte[] Raw { get; init; }
}

/// <summary>
/// How a character is drawn.
/// </summary>
public sealed record Appearance
{
  // The portrait head image, null when the character has no
  // portrait.

  public int? PortraitHead { get; init; }

  // The portrait body image, null when there is no portrait.

  public int? PortraitBody { get; init; }

  // The small icon head image.

  public int IconHead { get; init; }

  // The small icon body image.

  public int IconBody { get; init; }

  // The icon size.

  public int IconSize { get; init; }

  // The icon colours.

  public List<int> IconColors { get; init; } = new();
}

/// <summary>
/// The Krynn extension.
/// </summary>
public sealed record KrynnInfo
{
  // The display order.

  public int Order { get; init; }

  // The deity.

  public int Deity { get; init; }

  // The robe.

  public int Robe { get; init; }

  /// <summary>
  /// No Krynn block: null, so a character of the other games carries none in its JSON.
  /// </summary>
  public static KrynnInfo? None => null;
}

/// <summary>
/// The Buck Rogers block.
/// </summary>
public sealed record BuckRogersInfo
{
  // The career.

  public int Career { get; init; }

  /// <summary>
  /// Skills are kept sorted by key with the default string comparer, which is culture-sensitive, so
  /// the enumeration order does not follow insertion order. Each skill name can appear once. Two
  /// records compare equal only when they share the same dictionary instance, because record
  /// equality does not compare the contents.
  /// </summary>
  public SortedDictionary<string, int> Skills { get; init; } = new();

  /// <summary>
  /// No Buck Rogers block: null, so a character of the other games carries none in its JSON.
  /// </summary>
  public static BuckRogersInfo? None => null;
}

/// <summary>
/// A history entry.
/// </summary>
public sealed record HistoryEntry
{
  // The game date.

  public required string At { get; init; }

  // The event.

  public required string Event { get; init; }

  // The target, null when there is none.

  public string? Target { get; init; }

  // Free text.

  public string? Note { get; init; }
}

/// <summary>
/// A record this game wrote but does not name, carried verbatim.
/// </summary>
public sealed record NativeRecord
{
  // The format name.

  public required string Format { get; init; }

  // The record, verbatim.

  public required byte[] Record { get; init; }
}
