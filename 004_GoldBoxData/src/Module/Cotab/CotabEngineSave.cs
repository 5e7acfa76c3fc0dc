using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Data.Module.Por;

namespace GoldBox.Data.Module.Cotab;

/// <summary>
/// ECL under Curse of the Azure Bonds: the engine save is SAVGAM.DAT
/// plus per-character .SWG item and .FX spell-effect files beside the
/// CHRDAT character files.
/// </summary>
public static class CotabEngineSave
{
	/// <summary>Extension of the per-row item file.</summary>
	public const string ItemExtension = ".SWG";

	/// <summary>Extension of the per-row effect file.</summary>
	public const string EffectExtension = ".FX";

	/// <summary>Whether the document is a Curse save.</summary>
	public static bool IsCotab(EngineSaveDocument save) =>
		save.Vm == "ecl-cotab-1.3";

	/// <summary>
	/// Decodes a Curse SAVGAM.DAT plus its CHRDAT party files (each
	/// with its item and effect files, read through readFile) into an engine save.
	/// </summary>
	public static EngineSaveDocument FromOriginal(
		byte[] savgam, System.Func<string, byte[]>? readFile, SaveModuleRef module,
		System.Func<int, int, byte[]>? scriptBlock = null, SourceRef? source = null)
	{
		var save = new CotabSaveGame(savgam);
		var profile = EclProfiles.Cotab13;
		List<SavedCharacter>? party = null;
		if (readFile != null)
		{
			party = new();
			foreach (var stem in save.PartyFileStems)
			{
				var raw = readFile(stem + ".SAV");
				// A stem without a .SAV file is skipped, so the party can hold fewer entries than
				// PartyFileStems.
				if (raw == null) continue;
				var (items, itemsTrailing) = PorEngineSave.Split(
					readFile(stem + CotabEngineSave.ItemExtension), PorRecordFields.Item.RecordSize);
				var (effects, effectsTrailing) = PorEngineSave.Split(
					readFile(stem + CotabEngineSave.EffectExtension), PorRecordFields.Effect.RecordSize);
				party.Add(new SavedCharacter
				{
					Stem = stem,
					Fields = raw.Length == PorRecordFields.CotabCreature.RecordSize
						? PorRecordFields.CotabCreature.Decode(raw) : null,
					Raw = raw,
					Items = items?.Select(r => Record(PorRecordFields.Item, r)).ToList(),
					Effects = effects?.Select(r => Record(PorRecordFields.Effect, r)).ToList(),
					ItemsTrailing = itemsTrailing,
					EffectsTrailing = effectsTrailing,
				});
			}
		}
		// Script id 0 skips the lookup. MatchesModule then stays null, meaning unchecked rather
		// than mismatched.
		byte[]? scriptData = save.ScriptId != 0
			? scriptBlock?.Invoke(save.Disk, save.ScriptId) : null;
		bool? matches = scriptData != null
			? save.ScriptAreaMismatches(scriptData) == 0 : null;
		// The slot letter comes from the file name (SAVGAMB.DAT),
		// else from the first stem's letter.
		string? slot = SlotOfFile(source?.Container) ??
			(save.PartyFileStems.FirstOrDefault() is { Length: 8 } stem0
			 && stem0.StartsWith("CHRDAT", System.StringComparison.Ordinal)
			 && stem0[6] is >= 'A' and <= 'J' ? stem0[6].ToString() : null);
		var position = save.Position;
		return new EngineSaveDocument
		{
			FormatVersion = "0.1",
			Module = module,
			Vm = profile.Name,
			Memory = profile.Regions.Where(r => r.Saved).Select(r => new SavedRegion
			{
				Name = r.Name,
				Start = r.Start,
				CellBits = r.CellBits,
				Cells = save.Region(r.Name),
			}).ToList(),
			Position = new SavedPosition
			{
				X = position[0],
				Y = position[1],
				Facing = position[2],
				WallAhead = position[3],
				EventByte = position[4],
			},
			Script = new SavedScript
			{
				Key = KeyRef.Of(ResourceKey.Script(save.ScriptId)),
				Disk = save.Disk,
				MatchesModule = matches,
			},
			Party = party,
			Clock = null,
			Cotab = new CotabSaveLayout
			{
				Slot = slot,
				Disk = save.Disk,
				PreviousMode = save.PreviousMode,
				Mode = save.Mode,
				WallSets = save.WallSets
					.Select(w => new CotabWallSetSlot { Id = w.Id, Slot = w.Slot })
					.ToList(),
				PartySize = save.PartySize,
				NameSlots = save.NameSlots,
			},
			Source = source,
		};
	}

	/// <summary>
	/// Decodes a Curse SAVGAM.DAT with its CHRDAT files taken from the
	/// first folder holding each, reading item and effect files along
	/// with them.
	/// </summary>
	public static EngineSaveDocument FromFolders(
		byte[] savgam, string? fileName, SaveModuleRef module,
		System.Func<int, int, byte[]>? scriptBlock, params string[] folders)
	{
		// Folders are kept in the given order and missing ones are dropped. Keys are upper-cased
		// so lookups ignore case; within one folder the first of any names that differ only in
		// case wins.
		var maps = folders.Where(Directory.Exists).Select(d => Directory
			.EnumerateFiles(d)
			.GroupBy(f => Path.GetFileName(f).ToUpperInvariant())
			.ToDictionary(g => g.Key, g => g.First())).ToList();
		// Each file name is resolved on its own, so a character's .SWG or .FX can come from a
		// later folder than its .SAV.
		return FromOriginal(savgam, name => maps
			.Select(m => m.TryGetValue(name.ToUpperInvariant(), out var p) ? p : null)
			.FirstOrDefault(path => path != null) is { } f
				? File.ReadAllBytes(f) : null, module, scriptBlock,
			fileName != null ? (SourceRef?)new SourceRef
			{
				Container = Path.GetFileName(fileName).ToUpperInvariant(),
			} : null);
	}

	/// <summary>
	/// The SAVGAM.DAT image of <paramref name="save"/>: the named
	/// regions on their original spans, position fields, disk, modes,
	/// wall sets and name slots, with an optional slot letter renaming
	/// the stems.
	/// </summary>
	public static byte[] ToSavgam(EngineSaveDocument save, char? letter = null)
	{
		var c = Layout(save);
		// Layout of the 13149 bytes: disk at 0, regions at their own offsets, position
		// 12801..12805, modes 12806..12807, three 4-byte wall sets 12808..12819, party size 12820,
		// then 328 bytes of name slots from 12821 (12821 + 328 = 13149).
		var file = new byte[CotabSaveGame.Size];
		file[0] = (byte)c.Disk;
		foreach (var r in save.Memory)
		{
			if (r.Cells.Length != CotabSaveGame.RegionSize(r.Name))
				throw new System.FormatException(
					$"engine save region {r.Name} is {r.Cells.Length} bytes, " +
					$"expected {CotabSaveGame.RegionSize(r.Name)}");
			r.Cells.CopyTo(file, CotabSaveGame.RegionOffset(r.Name));
		}
		var p = save.Position;
		file[CotabSaveGame.OffPosition] = (byte)p.X;
		file[CotabSaveGame.OffPosition + 1] = (byte)p.Y;
		file[CotabSaveGame.OffPosition + 2] = (byte)p.Facing;
		file[CotabSaveGame.OffPosition + 3] = (byte)p.WallAhead;
		file[CotabSaveGame.OffPosition + 4] = (byte)p.EventByte;
		file[CotabSaveGame.OffPreviousMode] = (byte)c.PreviousMode;
		file[CotabSaveGame.OffMode] = (byte)c.Mode;
		if (c.WallSets.Count != 3)
			throw new System.FormatException(
				$"engine save has {c.WallSets.Count} wall-set slots, Curse's save holds 3");
		for (int i = 0; i < 3; i++)
		{
			int o = CotabSaveGame.OffWallSets + 4 * i;
			// Ids and slots are written as 16-bit little-endian values, so larger values are
			// truncated.
			BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(o), (short)c.WallSets[i].Id);
			BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(o + 2), (short)c.WallSets[i].Slot);
		}
		file[CotabSaveGame.OffPartySize] = (byte)c.PartySize;
		// Stored name slots are copied unchanged only when no rename is asked for. Otherwise, or
		// when none are stored, they are rebuilt from the slot letter.
		if (!Renames(c, letter) && c.NameSlots is { } nameSlots)
		{
			if (nameSlots.Length != 328)
				throw new System.FormatException(
					$"engine save name slots are {nameSlots.Length} bytes, expected 328");
			nameSlots.CopyTo(file, CotabSaveGame.OffNames);
		}
		else
		{
			// Repoint the name slots at the slot's files.
			char l = letter ?? (c.Slot is { Length: 1 } s ? s[0] : 'A');
			for (int i = 0; i < System.Math.Min(c.PartySize, 8); i++)
			{
				string name = CotabSaveGame.Stem(l, i + 1);
				// Each name slot is 41 bytes, a length byte then the ASCII stem, so eight slots
				// fill the 328 bytes. Slots past the party size stay zero.
				int o = CotabSaveGame.OffNames + 41 * i;
				file[o] = (byte)name.Length;
				System.Text.Encoding.ASCII.GetBytes(name).CopyTo(file, o + 1);
			}
		}
		return file;
	}

	/// <summary>
	/// The original Curse files of <paramref name="save"/>: SAVGAM.DAT
	/// plus each party member's CHRDAT with its item and effect files
	/// behind it, named after <see cref="CotabSaveLayout.Slot"/>
	/// (or <paramref name="letter"/>).
	/// </summary>
	public static IReadOnlyList<(string Name, byte[] Bytes)> ToOriginalFiles(
		EngineSaveDocument save, char? letter = null)
	{
		var c = Layout(save);
		bool rename = Renames(c, letter);
		// Unlike ToSavgam, which falls back to 'A', file naming needs a real letter, so this
		// throws when neither a letter nor a stored slot exists.
		char l = letter ?? (c.Slot is { Length: 1 } s ? s[0]
			: throw new System.FormatException("engine save has no slot letter: give one"));
		var files = new List<(string, byte[])>
		{
			(CotabSaveGame.FileName(l), ToSavgam(save, letter)),
		};
		var party = save.Party ?? new();
		for (int i = 0; i < party.Count && i < 8; i++)
		{
			var ch = party[i];
			// When renaming, stored stems are ignored so the CHRDAT names agree with the rebuilt
			// name slots in SAVGAM.DAT.
			string stem = rename ? CotabSaveGame.Stem(l, i + 1) : ch.Stem ?? CotabSaveGame.Stem(l, i + 1);
			// Trailing bytes left over from splitting are appended again, so item and effect files
			// come back at their original length. A null Items or Effects writes no file.
			files.Add((stem + ".SAV", ch.Raw));
			if (ch.Items is { } items)
				files.Add((stem + ItemExtension,
					items.SelectMany(r => r.Raw).Concat(ch.ItemsTrailing ?? System.Array.Empty<byte>()).ToArray()));
			if (ch.Effects is { } effects)
				files.Add((stem + EffectExtension,
					effects.SelectMany(r => r.Raw).Concat(ch.EffectsTrailing ?? System.Array.Empty<byte>()).ToArray()));
		}
		return files;
	}

	private static CotabSaveLayout Layout(EngineSaveDocument save)
	{
		if (!IsCotab(save))
			throw new System.FormatException(
				$"engine save is for VM profile {save.Vm}, not ecl-cotab-1.3");
		return save.Cotab ?? throw new System.FormatException(
			"engine save has no Curse layout block (cotab)");
	}

	/// <summary>
	/// A letter equal to the stored slot, compared upper-cased, is no rename. A letter with no
	/// stored slot always renames.
	/// </summary>
	private static bool Renames(CotabSaveLayout c, char? letter) =>
		letter is { } l && !string.Equals(c.Slot,
			char.ToUpperInvariant(l).ToString(), System.StringComparison.Ordinal);

	/// <summary>Curse's slot letter from a SAVGAMA.DAT..SAVGAMJ.DAT
	/// file name, null for any other name.</summary>
	private static string? SlotOfFile(string? name)
	{
		var n = name?.ToUpperInvariant();
		// Length 11 is "SAVGAM", one letter and ".DAT".
		return n is { Length: 11 } && n.StartsWith("SAVGAM", System.StringComparison.Ordinal)
			&& n.EndsWith(".DAT", System.StringComparison.Ordinal)
			&& n[6] is >= 'A' and <= 'J' ? char.ToUpperInvariant(n[6]).ToString() : null;
	}

	private static RecordDocument Record(RecordFieldCodec codec, byte[] r) => new()
	{
		Fields = r.Length == codec.RecordSize ? codec.Decode(r) : null,
		Raw = r.ToArray(),
	};
}
