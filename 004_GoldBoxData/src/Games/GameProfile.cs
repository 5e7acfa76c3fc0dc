using System.Diagnostics.CodeAnalysis;
using GoldBox.Core.Ecl.Profiles;

namespace GoldBox.Data.Games;

/// Everything the import, the help and any future `game =` routing need to
/// know about one gold-box title, gathered in one place instead of constants
/// spread through Por and Db.
public sealed record GameProfile
{
	/// the stable short key ("por", "cotab"); crosses the CLI
	public required string Id { get; init; }

	/// for help text and the detection message
	public required string Title { get; init; }

	/// the ecl vm profile's name; resolve it with VmProfile
	public required string Vm { get; init; }

	/// the computed-content rule set built for this game, or null
	public string? Rules { get; init; }

	/// how many installed-set volumes the origin spans
	public required int Disks { get; init; }

	/// its game-configuration file, which START.EXE names
	public required string ConfigFile { get; init; }

	/// files a folder of this game carries; any one of them found counts as evidence
	public required IReadOnlyList<string> MarkerFiles { get; init; }

	/// the record stride
	public required int RecordSize { get; init; }

	/// a full save image's length; 0 where no save is known yet
	public required int SaveSize { get; init; }

	/// (disk, script) a new game starts in; null where unknown
	public (int, int)? NewGameStart { get; init; }

	/// lowercase hex SHA-256 of the game's START.EXE mapped to its release word
	public IReadOnlyDictionary<string, string> KnownReleases { get; init; } = new Dictionary<string, string>();

	/// the import reader exists for it. The profile is the registration point
	/// either way: detection and help name every gold-box title; import is the
	/// flag until its reader lands
	public required bool Importable { get; init; }

	/// the vm profile the game's ECL speaks
	public EclProfile VmProfile { get => EclProfiles.ForVm(Vm) ?? throw new InvalidOperationException("no VM profile " + Vm); }
}

/// The registry of known gold-box titles, shared between game detection,
/// import, help and save profiles (roster geometry, new-game origin).
public static class GameProfiles
{
	/// Pool of Radiance (SSI 1988), release 1.3
	public static GameProfile Por { get; } = new()
	{
		Id = "por",
		Title = "Pool of Radiance",
		Vm = EclProfiles.Por13.Name,
		Rules = "por-1.3",
		Disks = 8,
		ConfigFile = "POOL.CFG",
		MarkerFiles = ["ICON.DAX", "BACPAC.DAX", "SQRPACI.DAX", "FINAL5.DAX", "POOL.CFG"],
		RecordSize = 285,
		SaveSize = 13137,
		KnownReleases = new Dictionary<string, string> { ["d825df2b174675c9088ba1489488bdeebe66ad2a22943f17d3a198e60b6a07bd"] = "1.3" },
		Importable = true
	};

	/// Curse of the Azure Bonds (SSI 1989), release 1.3
	public static GameProfile Cotab { get; } = new()
	{
		Id = "cotab",
		Title = "Curse of the Azure Bonds",
		Vm = "ecl-cotab-1.3",
		Rules = "cotab-1.3",
		Disks = 6,
		ConfigFile = "CURSE.CFG",
		MarkerFiles = ["TILES.DAX", "CURSE.CFG"],
		RecordSize = 422,
		SaveSize = 13149,
		NewGameStart = (1, 2),
		KnownReleases = new Dictionary<string, string> { ["42fcefd6785679568b00bc1fb5b1d81ac2773416be4a35e0363920ddf6b78acd"] = "1.3" },
		Importable = true
	};

	/// Secret of the Silver Blades (SSI 1990), release 1.3
	public static GameProfile Sotsb { get; } = new()
	{
		Id = "sotsb",
		Title = "Secret of the Silver Blades",
		Vm = EclProfiles.Sotsb13.Name,
		Disks = 3,
		ConfigFile = "BLADES.CFG",
		MarkerFiles = ["SOUND.DAX", "BLADES.CFG"],
		RecordSize = 439,
		SaveSize = 0,
		KnownReleases = new Dictionary<string, string> { ["b6c08c3b0a6e0a6ebac76406f2d9abba7d7a3c8d62d4b0ac121778b9c9136036"] = "1.3" },
		Importable = false
	};

	/// <summary>All known profiles.</summary>
	public static IReadOnlyList<GameProfile> All { get; } = [Por, Cotab, Sotsb];

	/// Known by id, null for an unknown one; a null id means Pool.
	public static GameProfile? ById(string? id) => id == null ? Por : All.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.Ordinal));
}
