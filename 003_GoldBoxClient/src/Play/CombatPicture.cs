using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>
/// A combat backdrop picture: Width×Height pixels with an optional clear mask.
/// </summary>
public sealed record CombatPicture(int Width, int Height, byte[] Pixels, bool[]? Clear = null);
