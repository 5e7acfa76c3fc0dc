using System.IO;

namespace GoldBox.Data.Games;

/// One folder's read on which game (if any) it holds.
/// <param name="Game">the recognised game, or null</param>
/// <param name="Release">its release when the EXE is a known one, else null</param>
/// <param name="Reason">what was found, either way round</param>
public sealed record GameDetection(GameProfile? Game, string? Release, string Reason);

/// Refused because another game's files are in the folder, or because none of
/// the expected game's are.
public sealed class WrongGameFolderException(string message, GameDetection detection) : IOException(message)
{
	/// the detection behind it
	public GameDetection Detection { get => detection; }
}

/// Reads a gold-box game folder to decide which game it holds: its marker
/// files present, no other game's, EXE pinned to a release where it is known.
public static class GameDetector
{
	/// <summary>Reads <paramref name="folder"/>'s files (names compared
	/// case-insensitively) against every profile's markers: none found or more
	/// than one = no.</summary>
	public static GameDetection Detect(string folder)
	{
		if (!Directory.Exists(folder)) return new GameDetection(null, null, folder + " is not a folder");
		// Grouping on the upper-cased name keeps ToDictionary from throwing when two files differ
		// only in case; the first one enumerated is kept.
		var files = Directory.EnumerateFiles(folder)
			.GroupBy(f => Path.GetFileName(f).ToUpperInvariant())
			.ToDictionary(g => g.Key, g => g.First());
		// the name every script volume in the set shares: ECL1.DAX, .. ECLn.DAX.
		// a folder without these is not a Gold Box game folder and no title match for one should count.
		var looksLikeAGame = files.Keys.Any(f =>
			f.Length == "ECL1.DAX".Length && f.StartsWith("ECL", StringComparison.Ordinal) && f.EndsWith(".DAX", StringComparison.Ordinal) && char.IsAsciiDigit(f[3]));
		// Checked before any marker, so a lone config or marker file in an unrelated folder is not
		// taken for a game.
		if (!looksLikeAGame) return new GameDetection(null, null, folder + " has no ECL1.DAX …: not a Gold Box game folder");

		// one read of START.EXE answers both: the config file it names and the release its bytes pin.
		var exe = files.TryGetValue("START.EXE", out var startExe) ? File.ReadAllBytes(startExe) : null;
		// Latin-1 turns each byte into exactly one char, so no byte is lost or merged and an ASCII
		// config name can be found anywhere in the binary; upper-cased to match the upper-case
		// ConfigFile names.
		var exeNames = exe == null ? null : System.Text.Encoding.Latin1.GetString(exe).ToUpperInvariant();

		var found = new Dictionary<GameProfile, List<string>>();
		foreach (var candidate in GameProfiles.All)
		{
			var markers = candidate.MarkerFiles.Where(files.ContainsKey).ToList();
			// START.EXE carries the name of its own game's config file
			if (exeNames != null && exeNames.Contains(candidate.ConfigFile, StringComparison.Ordinal)) markers.Add("START.EXE names " + candidate.ConfigFile);
			if (markers.Count > 0) found[candidate] = markers;
		}
		if (found.Count == 0) return new GameDetection(null, null,
			folder + " has Gold Box scripts but no sign of " + string.Join(", ", GameProfiles.All.Select(g => g.Title)));
		// Evidence for two games refuses the folder rather than picking one of them.
		if (found.Count > 1) return new GameDetection(null, null,
			folder + " mixes games' files: " + string.Join("; ", found.Select(kv => kv.Key.Title + " (" + string.Join(", ", kv.Value) + ")")));

		var (game, evidence) = found.First();
		// Hashes the same bytes read above; an unlisted EXE leaves the release null but the game
		// still stands.
		var release = exe == null ? null : game.KnownReleases.GetValueOrDefault(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(exe)));
		return new GameDetection(game, release,
			$"{game.Title}: {string.Join(", ", evidence)}" + (release == null ? " (release not known by its START.EXE)" : " (v" + release + ")"));
	}

	/// Detects and insists on <paramref name="expected"/>:
	/// <exception cref="WrongGameFolderException">not that game</exception>
	public static GameDetection Require(string folder, GameProfile expected)
	{
		var detection = Detect(folder);
		// GameProfile is a record, so this is value equality; a null Game never equals expected.
		if (detection.Game == expected) return detection;
		var other = detection.Game;
		throw new WrongGameFolderException(other != null
			? $"{folder} is {other.Title}, not {expected.Title}" + (other.Importable ? $" (import it with 'goldbox-import {other.Id}')" : " (not importable yet)")
			: detection.Reason, detection);
	}
}
