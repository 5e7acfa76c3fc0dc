using System.Text;

namespace GoldBox.Core.Ecl;

/// <summary>
/// The game's packed 6-bit text encoding.
/// </summary>
/// <remarks>
/// Codes 1–31 stand for <c>'@' + code</c> (<c>A</c>–<c>_</c>), codes 32–63 for the
/// ASCII characters <c>' '</c>–<c>'?'</c>; code 0 is skipped when decoding.
/// </remarks>
public static class EclText {
	/// <summary>
	/// Maximum length of a name slot in characters.
	/// </summary>
	public const int SlotLength = 255;

	/// <summary>Decode packed bytes, six bits per character, most significant bit first.</summary>
	public static string Unpack( ReadOnlySpan<byte> packed ) {
		var sb = new StringBuilder( packed.Length * 4 / 3 );
		int window = 0, bits = 0;
		foreach (byte b in packed) {
			// Only leftover bits are kept after each byte, so the window never holds more than 13
			// bits.
			window = (window << 8) | b;
			bits += 8;
			while (bits >= 6) {
				bits -= 6;
				// Three bytes yield four codes. Fewer than six trailing bits are dropped.
				int code = (window >> bits) & 0x3F;
				if (code != 0) sb.Append( code < 32 ? (char)(code + 64) : (char)code );
			}
			window &= (1 << bits) - 1;
		}
		return sb.ToString();
	}

	/// <summary>Truncate to the character capacity of a name slot.
	/// <see cref="SlotAmiga"/> keeps the first 254 characters and the last one instead.</summary>
	public static string Slot( string text ) => text.Length <= SlotLength ? text : text[..SlotLength];
	/// <summary>
	/// Both forms return at most 255 characters.
	/// </summary>
	public static string SlotAmiga( string text ) => text.Length <= SlotLength ? text : text[..254] + text[^1];

	/// <summary>Pack text into 6-bit codes, most significant bit first. Only the characters
	/// <c>' '</c>–<c>'_'</c> other than <c>'@'</c> can be packed.</summary>
	public static byte[] Pack( string text ) {
		var codes = new List<int>( text.Length );
		foreach (char c in text) {
			if (c is < ' ' or > '_' or '@') throw new ArgumentException( $"character U+{(int)c:X4} cannot be packed", nameof( text ) );
			codes.Add( c >= '@' ? c - 64 : c );
		}
		// Four characters take 24 bits, or 3 bytes. Three characters take 18 bits, leaving 6 zero
		// padding bits, which unpack as a skipped code 0.
		var bytes = new byte[(codes.Count * 6 + 7) / 8];
		int n = 0;
		foreach (int v in codes)
			for (int i = 5; i >= 0; i--, n++)
				if (((v >> i) & 1) != 0) bytes[n >> 3] |= (byte)(0x80 >> (n & 7));
		return bytes;
	}
}
