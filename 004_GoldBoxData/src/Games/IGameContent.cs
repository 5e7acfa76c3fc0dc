using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Core.Sound;
using GoldBox.Data.Dax;
using GoldBox.Data.Module;
using GoldBox.Data.Por;

namespace GoldBox.Data.Games;

/// The content of one installed game set, as the import reads it. The
/// Amiga-only and game-specific parts default to nothing.
public interface IGameContent : IEclScriptSource, IAreaMapSource
{
	/// where the content was read from
	string Origin { get; }

	/// the disk a script lives on, or null
	int? ScriptDisk(int script);

	/// the disk a map lives on, or null
	int? MapDisk(int id);

	/// a monster record of a disk
	MonsterData? Monster(int disk, int id);

	/// a treasure list of a disk
	IReadOnlyList<byte[]>? TreasureList(int disk, int id);

	/// the item-type table
	BaseItemTable? ItemTypes();

	/// the data read from the game's program
	PorProgramData? Program();

	/// a picture's frames
	IReadOnlyList<DaxPicture>? Picture(string file, int id);

	/// an art resource's raw bytes
	byte[]? ArtData(string file, int id);

	/// whether a script's area keeps the party from walking off the map
	bool NoWrapOffMap(int script);

	/// where the game keeps its saves
	string? SaveFolder { get; }

	/// the game this content belongs to
	GameProfile Game => GameProfiles.Por;

	/// a picture as DOS art on the EGA palette (the DOS art unless another choice is given);
	/// null where there is none
	PorArtImage? Art(string file, int id, PorArtChoice choice = PorArtChoice.Dos)
	{
		// By default the art is the DOS frames on the EGA palette, and choice is not consulted, so
		// a set with other art must override this.
		var frames = Picture(file, id);
		// No frames means no art at all, not an empty image.
		if (frames == null) return null;
		return new PorArtImage("dos", frames, IndexedPng.EgaPalette);
	}

	/// the Amiga icon pairs, where the set has them
	byte[]? AmigaIconPairs() => null;

	/// the Amiga overland recovery tables, where the set has them
	AmigaOverlandRecoveryTables? AmigaOverlandRecovery() => null;

	/// the Amiga text pens, where the set has them
	int[]? AmigaTextPens() => null;

	/// the Amiga text highlight pens, where the set has them
	int[]? AmigaTextHighlight() => null;

	/// the Amiga row 24 pens, where the set has them
	int[]? AmigaRow24() => null;

	/// the Amiga call pens by name, where the set has them
	IReadOnlyDictionary<string, int>? AmigaCallPens() => null;

	/// the Amiga strings by key, where the set has them
	IReadOnlyDictionary<string, string>? AmigaStrings() => null;

	/// the overland map from the program data
	OverlandMap? Overland() => Program()?.Overland;

	/// a script's overland column; null where the program data has no offsets
	int? OverlandColumn(int script)
	{
		// Program() is called once, so both the check and the lookup use the same data.
		var program = Program();
		// A missing program and program data without offsets both end here as null.
		if (program?.OverlandOffsets is not { } offsets) return null;
		// The column needs the program's Ds together with the offsets.
		return PorOverland.Column(program.Ds, offsets, script);
	}

	/// the game's sound, where it is read
	PorSound? Sound() => null;

	/// the Amiga sound image, where the set has one
	AmigaSoundImage? AmigaSound() => null;

	/// the vm profile the game's ECL speaks
	EclProfile VmProfile => EclProfiles.Default;
}
