/*
 * Checks a module against the original game install: every DAX block, the ITEMS file, the
 * program's data-segment tables, the overland tables and the engine saves that the module covers
 * must come back byte for byte. Most resources are rebuilt two ways and compared with the original
 * bytes. One way encodes the module's sidecar documents through PorModuleCodec; the other loads
 * them through PorModule as the engine would. Local helpers inside Check share one
 * RoundTripReport, so each comparison adds to a per-category count and each missing or differing
 * result adds a line. Describe flattens program data into text, so both sides compare as strings.
 */
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Module.Cotab;
using GoldBox.Data.Por;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// Gleicht das Modul gegen das Originalspiel ab: alles, was im Programm
/// und in den DAX-Dateien steht und ins Modul übernommen worden ist, muss
/// byteweise aus dem Modul zurückkommen. Die Abweichungen liegen im Bericht offen.
/// </summary>
public static class PorRoundTrip
{
	/// <summary>
	/// Mismatches do not throw; they only add report lines, so one run lists every difference. A
	/// rules file whose JSON deserialises to null is the exception: it throws FormatException and
	/// ends the run.
	/// </summary>
	public static RoundTripReport Check(DaxGameDirectory game, PorModule module)
	{
		// This flag selects the creature field layout below and, together with the Cotab check,
		// decides whether the ITEMS file is compared.
		bool por = game.Game == GameProfiles.Por;
		var r = new RoundTripReport();
		var m = module.Modules.Main;

		// Walks disks 1 through Disks inclusive and formats the pattern with the disk number; with
		// d = 2, "ECL{0}.DAX" becomes "ECL2.DAX". A disk without that file is skipped, and each
		// entry is decoded before the callback sees it.
		void Dax(string pattern, Action<int, DaxFile, DaxEntry, byte[]> check)
		{
			for (int d = 1; d <= game.Game.Disks; d++)
			{
				var f = game.Dax(string.Format(pattern, d));
				if (f != null)
					foreach (var e in f.Entries)
						check(d, f, e, f.Decode(e));
			}
		}

		// Counts first, so a missing rebuild still counts as one checked item of its kind. A
		// rebuilt 10 bytes that match the start of a 12-byte original fails SequenceEqual and
		// reports its first difference at 10.
		void Same(string what, byte[]? rebuilt, byte[] original, string kind)
		{
			r.Count(kind);
			if (rebuilt == null) { r.Mismatches.Add(what + ": missing in the module"); return; }
			if (!rebuilt.AsSpan().SequenceEqual(original))
				r.Mismatches.Add($"{what}: {rebuilt.Length} bytes rebuilt, {original.Length} original, first difference at {FirstDiff(rebuilt, original)}");
		}

		// Returns null when the module has no JSON sidecar for the key, which Same then reports as
		// missing.
		T? sidecar<T>(ResourceKey key) where T : class
		{
			string? p = m.Find(key, ".json");
			return p == null ? null : ModuleJson.Read<T>(p);
		}

		// Skipped unless there are decoded fields and the raw record has the codec's exact size.
		// Encode receives both the fields and the raw bytes, and its result must equal the raw
		// bytes.
		void group(string what, RecordFieldCodec codec, JsonObject? fields, byte[] raw)
		{
			if (fields != null && raw.Length == codec.RecordSize
				&& !codec.Encode(fields, raw).AsSpan().SequenceEqual(raw))
				r.Mismatches.Add(what + ": fields do not encode back to the raw bytes");
		}

		void records(string what, RecordListDocument? doc, RecordFieldCodec codec)
		{
			// A null document gives an empty list, so no records are checked. The Select index
			// numbers each record in its message.
			foreach (var (record, i) in (doc?.Records ?? new List<RecordDocument>()).Select((x, i) => (x, i)))
				group($"{what} record {i}", codec, record.Fields, record.Raw);
		}

		// ── ECL ────────────────────────────────────────────────────────
		Dax("ECL{0}.DAX", (d, a, e, b) =>
		{
			var key = ResourceKey.Script(e.Id);
			// Stays null unless both the .ecl file and its .json sidecar exist, so a missing half
			// is reported as missing.
			byte[]? rebuilt = null;
			string? ecl = m.Find(key, ".ecl");
			if (ecl != null)
			{
				string? json = m.Find(key, ".json");
				if (json != null)
				{
					var side = ModuleJson.Read<ScriptSidecar>(json);
					rebuilt = PorModuleCodec.ScriptBlock(File.ReadAllBytes(ecl), side);
					// A sidecar without Meta compares null against d and is reported too.
					if (side.Meta?.Disk != d)
						r.Mismatches.Add($"ECL{d} block {e.Id}: sidecar disk {side.Meta?.Disk}");
				}
			}
			Same($"ECL{d} block {e.Id}", rebuilt, b, "ECL");
			// The same block loaded through PorModule is counted under its own category, so codec
			// and engine paths can fail separately.
			Same($"ECL{d} block {e.Id} via PorModule", module.LoadBlock(d, e.Id), b, "ECL (engine)");
		});

		// ── GEO ────────────────────────────────────────────────────────
		Dax("GEO{0}.DAX", (d, a, e, b) =>
		{
			var doc = sidecar<MapDocument>(ResourceKey.Map(e.Id));
			Same($"GEO{d} block {e.Id}", doc == null ? null : PorModuleCodec.GeoBlock(doc), b, "GEO");
			var map = module.LoadMap(d, e.Id);
			// The engine map has no header, so its first two bytes are copied from the original.
			// This path therefore compares only the planes.
			Same($"GEO{d} block {e.Id} via PorModule",
				map == null ? null : [.. b[..2], .. map.PlanesArray], b, "GEO (engine)");
		});

		// ── MON{d}CHA ──────────────────────────────────────────────────
		Dax("MON{0}CHA.DAX", (d, a, e, b) =>
		{
			var doc = sidecar<MonsterDocument>(ResourceKey.Monster(d, e.Id));
			Same($"MON{d}CHA block {e.Id}", doc?.Raw, b, "MONCHA");
			// PoR and other games lay out creature records differently, hence the choice of field
			// codec.
			if (doc != null)
				group($"MON{d}CHA block {e.Id}", por ? PorRecordFields.Creature : PorRecordFields.CotabCreature,
					doc.Fields, doc.Raw);
			Same($"MON{d}CHA block {e.Id} via PorModule", module.Monster(d, e.Id)?.Record, b, "MONCHA (engine)");
		});

		// ── MON{d}ITM ──────────────────────────────────────────────────
		Dax("MON{0}ITM.DAX", (d, a, e, b) =>
		{
			var doc = sidecar<RecordListDocument>(ResourceKey.ItemList(d, e.Id));
			Same($"MON{d}ITM block {e.Id}", doc == null ? null : PorModuleCodec.Block(doc), b, "MONITM");
			records($"MON{d}ITM block {e.Id}", doc, PorRecordFields.Item);
			var items = module.Monster(d, e.Id);
			// Each item record's bytes are concatenated in list order to rebuild the whole block.
			Same($"MON{d}ITM block {e.Id} via PorModule",
				items == null ? null : [.. items.Items.SelectMany(x => x)], b, "MONITM (engine)");
		});

		// ── MON{d}SPC ──────────────────────────────────────────────────
		Dax("MON{0}SPC.DAX", (d, a, e, b) =>
		{
			var doc = sidecar<RecordListDocument>(ResourceKey.EffectList(d, e.Id));
			Same($"MON{d}SPC block {e.Id}", doc == null ? null : PorModuleCodec.Block(doc), b, "MONSPC");
			records($"MON{d}SPC block {e.Id}", doc, PorRecordFields.Effect);
			var items = module.Monster(d, e.Id);
			Same($"MON{d}SPC block {e.Id} via PorModule",
				items == null ? null : [.. items.Effects.SelectMany(x => x)], b, "MONSPC (engine)");
		});

		// ── ITEM{d} ────────────────────────────────────────────────────
		Dax("ITEM{0}.DAX", (d, a, e, b) =>
		{
			var doc = sidecar<RecordListDocument>(ResourceKey.TreasureList(d, e.Id));
			Same($"ITEM{d} block {e.Id}", doc == null ? null : PorModuleCodec.Block(doc), b, "ITEM");
			records($"ITEM{d} block {e.Id}", doc, PorRecordFields.Item);
			var items = module.TreasureList(d, e.Id);
			Same($"ITEM{d} block {e.Id} via PorModule",
				items == null ? null : [.. items.SelectMany(x => x)], b, "ITEM (engine)");
		});

		// ── ITEMS ──────────────────────────────────────────────────────
		if (por || game.Game == GameProfiles.Cotab)
		{
			string? itemsFile = game.Find("ITEMS");
			if (itemsFile != null)
			{
				byte[] original = File.ReadAllBytes(itemsFile);
				var types = module.ItemTypesDocument();
				Same("ITEMS", types == null ? null : PorModuleCodec.ItemsFile(types), original, "ITEMS");
				foreach (var type in types?.Types ?? [])
					group($"ITEMS type {type.Type}", PorRecordFields.ItemType, type.Fields, type.Raw);
			}
		}

		// ── ART{n} ─────────────────────────────────────────────────────
		foreach (string f in Directory.EnumerateFiles(game.Root).OrderBy(f => f, StringComparer.Ordinal))
		{
			string name = Path.GetFileName(f).ToUpperInvariant();
			if (!name.EndsWith(".DAX", StringComparison.Ordinal))
				continue;
			// Strips ".DAX" from the upper-cased name, so "WALLDEF1.DAX" gives the pattern
			// "WALLDEF1".
			string pattern = name[..^4];
			if (PorImporter.IsNotArt(pattern))
				continue;
			var file = game.Dax(name);
			foreach (var e in file.Entries)
			{
				byte[] b = file.Decode(e);
				Same($"{pattern} block {e.Id}", module.ArtData(pattern, e.Id), b, "ART");
				// Pictures are compared only when the game decodes this block as pictures. WALLDEF
				// blocks are counted here but never reported as differing.
				var original = game.Picture(pattern, e.Id);
				if (original != null)
				{
					r.Count("ART (engine)");
					var pics = module.Picture(pattern, e.Id);
					if (!pattern.StartsWith("WALLDEF", StringComparison.Ordinal)
						&& (pics == null || !SamePictures(original, pics)))
						r.Mismatches.Add($"{pattern} block {e.Id} via PorModule: pictures differ");
				}
			}
		}

		// ── Programm ───────────────────────────────────────────────────
		var p = game.Program();
		if (p != null)
		{
			r.Count("PROGRAM");
			var sidecarProgram = module.Program();
			if (sidecarProgram == null)
				r.Mismatches.Add("program: rules/program.json missing");
			else if (Describe(p) != Describe(sidecarProgram))
				r.Mismatches.Add("program: the module's tables or texts differ from the program's");

			// Whether the program's tables decode decides what is expected. If they decode, every
			// rules file must exist; if not, any rules file the module holds is itself a mismatch.
			bool decoded = PorRulesTables.Decode(p.Ds, p.Offsets, "por-1.3") != null;
			foreach (var (name, type) in PorRulesTables.Files)
			{
				string? file = m.File(name);
				if (file == null)
				{
					if (decoded)
						r.Mismatches.Add($"{name}: missing");
					continue;
				}
				if (!decoded)
				{
					r.Mismatches.Add($"{name}: written although the program's tables do not decode");
					continue;
				}
				r.Count("RULES");
				// The strict schema options apply to each rules document. A document that reads as
				// null aborts the whole check instead of being reported.
				var doc = (IRulesDocument)(JsonSerializer.Deserialize(File.ReadAllText(file), type, ModuleSchemas.Strict)
					?? throw new FormatException(file + ": empty JSON"));
				// Encode yields data-segment offset and byte pairs. An offset past the end of DS
				// or a differing byte gives one report line per file, and the loop stops at the
				// first.
				foreach (var (id, b) in PorRulesTables.Encode(doc))
					if (id >= p.Ds.Length || p.Ds[id] != b)
					{
						r.Mismatches.Add($"{name}: DS:{id:X4} differs from the program's byte");
						break;
					}
			}
		}

		// ── Überlandkarte ──────────────────────────────────────────────
		var cd = game.Program();
		if (cd != null)
		{
			var ov = cd.Overland;
			if (ov != null)
			{
				var offsets = cd.OverlandOffsets;
				if (offsets != null)
				{
					string? overlandPath = m.File("rules/overland.json");
					OverlandDocument? doc = overlandPath != null ? ModuleJson.Read<OverlandDocument>(overlandPath) : null;
					var rebuilt = doc == null ? null : PorModuleCodec.Overland(doc);
					byte[] ds = cd.Ds;
					// The codec rebuild is compared with fixed-length slices of the raw data
					// segment taken at the program's offsets.
					Same("overland tiles",
						rebuilt?.Tiles, ds[offsets.Tiles..(offsets.Tiles + 1584)], "OVERLAND");
					Same("overland special locations",
						rebuilt == null ? null : PorOverland.SiteBytes(rebuilt.Sites),
						ds[offsets.Sites..(offsets.Sites + 54)], "OVERLAND");
					// The engine path is compared with the program's parsed overland, not with raw
					// DS bytes.
					var via = ((IGameContent)module).Overland();
					Same("overland tiles via PorModule", via?.Tiles, ov.Tiles, "OVERLAND (engine)");
					Same("overland special locations via PorModule",
						via == null ? null : PorOverland.SiteBytes(via.Sites), PorOverland.SiteBytes(ov.Sites), "OVERLAND (engine)");
					if (via != null && (via.Width != ov.Width || via.Height != ov.Height))
						r.Mismatches.Add($"overland: {via.Width} × {via.Height} in the module, {ov.Width} × {ov.Height} in the program");
					Same("combat wilderness terrain via PorModule",
						module.Program()?.CombatTables().WildMap, cd.CombatTables().WildMap, "OVERLAND (engine)");
					// Recovery tables are checked only when the program has both their offsets and
					// a parsed copy.
					var ro = cd.RecoveryOffsets;
					if (ro != null && ov.Recovery != null)
					{
						var rec = rebuilt?.Recovery;
						Same("overland recovery list A", rec?.ListA.ToArray(),
							ds[ro.ListA..(ro.ListA + ro.CountA)], "OVERLAND");
						Same("overland recovery list B", rec?.ListB.ToArray(),
							ds[ro.ListB..(ro.ListB + ro.CountB)], "OVERLAND");
						Same("overland recovery from", rec?.From.ToArray(), ds[ro.From..(ro.From + 16)], "OVERLAND");
						Same("overland recovery map A", rec?.ToA.ToArray(), ds[ro.ToA..(ro.ToA + 16)], "OVERLAND");
						Same("overland recovery map B", rec?.ToB.ToArray(), ds[ro.ToB..(ro.ToB + 16)], "OVERLAND");
						// Writes each pan point's X or Y as a 16-bit value through BitConverter,
						// in the machine's byte order. Three frames give six bytes, matching the 2
						// * Frames slice below.
						byte[] Pan(OverlandRecoveryTables t, bool y)
							=> t.Pan.SelectMany(p => BitConverter.GetBytes((ushort)(y ? p.Y : p.X))).ToArray();
						Same("overland recovery pan x", rec == null ? null : Pan(rec, false),
							ds[ro.PanX..(ro.PanX + 2 * ro.Frames)], "OVERLAND");
						Same("overland recovery pan y", rec == null ? null : Pan(rec, true),
							ds[ro.PanY..(ro.PanY + 2 * ro.Frames)], "OVERLAND");
						r.Count("OVERLAND");
						// First and Last are compared as values, not bytes; a missing rebuild is
						// reported here as well.
						if (rec == null || rec.First != ro.First || rec.Last != ro.Last)
							r.Mismatches.Add("overland recovery: the squares before / after the frames differ from the program's code");
						r.Count("OVERLAND (engine)");
						var tw = via?.Recovery;
						if (tw == null || !tw.ListA.SequenceEqual(ov.Recovery.ListA) || !tw.ListB.SequenceEqual(ov.Recovery.ListB)
							|| !tw.From.SequenceEqual(ov.Recovery.From) || !tw.ToA.SequenceEqual(ov.Recovery.ToA)
							|| !tw.ToB.SequenceEqual(ov.Recovery.ToB) || !tw.Pan.SequenceEqual(ov.Recovery.Pan)
							|| tw.First != ov.Recovery.First || tw.Last != ov.Recovery.Last)
							r.Mismatches.Add("overland recovery via PorModule differs from the program's tables");
					}
					// Area ids are the distinct entry ids across all ECL files. Each id's overland
					// column must match between module and program.
					foreach (int art in game.EclFiles().SelectMany(f => f.Item2.Entries).Select(e => e.Id).Distinct())
					{
						r.Count("OVERLAND (areas)");
						if (module.OverlandColumn(art) != ((IGameContent)game).OverlandColumn(art))
							r.Mismatches.Add($"area {art}: overland column {module.OverlandColumn(art)} in the module, {((IGameContent)game).OverlandColumn(art)} in the program");
					}
				}
			}
		}

		// ── ENGINE-SAVES ───────────────────────────────────────────────
		var files = Directory.EnumerateFiles(game.Root).ToDictionary(
			f => Path.GetFileName(f).ToUpperInvariant(), f => f, StringComparer.Ordinal);
		foreach (var (name, original) in files.OrderBy(kv => kv.Key, StringComparer.Ordinal))
		{
			// Matches only the names SAVGAMA.DAT through SAVGAMJ.DAT: eleven characters with a
			// letter from A to J at index 6.
			if (name.StartsWith("SAVGAM", StringComparison.Ordinal) && name.EndsWith(".DAT", StringComparison.Ordinal)
				&& name.Length == "SAVGAMA.DAT".Length && name[6] is >= 'A' and <= 'J')
			{
				// A module without a save folder is treated like a missing save file.
				string? gDir=module.SaveFolder; string? file = gDir!=null?Path.Combine(gDir, PorEngineSave.FileName(name[6])):null;
				if (file == null || !File.Exists(file))
				{
					r.Count("ENGINE SAVE");
					r.Mismatches.Add($"engine save of {name}: missing in the module");
				}
				else
				{
					var save = PorEngineSave.Read(file);
					// The save's content decides which converter runs and which party-file
					// extensions are expected.
					bool cotab = CotabEngineSave.IsCotab(save);
					var produced = cotab ? CotabEngineSave.ToOriginalFiles(save) : PorEngineSave.ToOriginalFiles(save);
					// A produced file with no same-named original is compared with an empty array,
					// so it is reported unless it is empty too.
					foreach (var (fn, b) in produced)
						Same($"engine save {Path.GetFileName(file)} → {fn}", b,
							files.TryGetValue(fn, out string? o) ? File.ReadAllBytes(o) : [], "ENGINE SAVE");
					// Party stems come from the original save file. Each party file present in the
					// game directory must be among the files the engine save produced.
					var stems = cotab ? new CotabSaveGame(File.ReadAllBytes(original)).PartyFileStems
									  : new PorSaveGame(File.ReadAllBytes(original)).PartyFileStems;
					foreach (string stem in stems)
						foreach (string ext in cotab ? (string[])[".SAV", ".SWG", ".FX"] : (string[])[".SAV", ".ITM", ".SPC"])
							if (files.ContainsKey(stem + ext) && !produced.Any(f => f.Item1 == stem + ext))
								r.Mismatches.Add($"engine save {Path.GetFileName(file)}: {stem + ext} not written back");
				}
			}
		}
		return r;
	}

	/// <summary>
	/// Compares picture lists pairwise: count, geometry, delay, CGA bytes and every item's bytes,
	/// each in order.
	/// </summary>
	private static bool SamePictures(IReadOnlyList<DaxPicture> a, IReadOnlyList<DaxPicture> b)
		=> a.Count == b.Count && a.Zip(b).All(p =>
			p.First.Width == p.Second.Width && p.First.Height == p.Second.Height
			&& p.First.X == p.Second.X && p.First.Y == p.Second.Y
			&& p.First.Delay == p.Second.Delay
			&& p.First.Cga.AsSpan().SequenceEqual(p.Second.Cga)
			&& p.First.Items.Count == p.Second.Items.Count
			&& p.First.Items.Zip(p.Second.Items).All(i => i.First.AsSpan().SequenceEqual(i.Second)));

	/// <summary>
	/// Das Programm in einer Form: Grenzen, Tabellen und Texte. Beidseitig
	/// dieselbe Funktion, also muss gleich „gleich“ heißen.
	/// </summary>
	public static string Describe(PorProgramData p)
	{
		// One line per part, in fixed order. Texts are sorted by ordinal key so dictionary order
		// cannot change the result, and absent lists become empty lines.
		var sb = new System.Text.StringBuilder();
		sb.AppendLine(Hex(p.Ds));
		sb.AppendLine(JsonSerializer.Serialize(p.Offsets));
		foreach (var d in p.GnomeDefenseNames ?? [])
			sb.AppendLine(Hex(d));
		if (p.View is { } v)
			sb.AppendLine(string.Join(",", (IEnumerable<int>)[.. v.Layout.Start, .. v.Layout.Width, .. v.Layout.Height, .. v.Layout.Column, .. v.Layout.Row]) + "|" + Hex(v.SkyColours) + "|" + string.Join(" ", v.ExploreCommands ?? []));
		foreach (var (k, x) in p.Texts.OrderBy(kv => kv.Key, StringComparer.Ordinal))
			sb.Append(k).Append('=').AppendLine(x);
		sb.AppendLine(string.Join("|", p.SpellNames ?? []));
		sb.AppendLine(p.PagePrompt);
		if (p.Overland is { } ov)
			sb.AppendLine($"{ov.Width}x{ov.Height}|{Hex(ov.Tiles)}|{Hex(PorOverland.SiteBytes(ov.Sites))}");
		return sb.ToString();
	}

	/// <summary>
	/// When one array is a prefix of the other, returns the shorter length, which is where the
	/// extra bytes begin.
	/// </summary>
	private static int FirstDiff(byte[] a, byte[] b)
	{
		int n = Math.Min(a.Length, b.Length);
		for (int i = 0; i < n; i++)
			if (a[i] != b[i])
				return i;
		return n;
	}

	/// <summary>
	/// Uses the same encoding as the local Pan in Check: X or Y per frame, two bytes each.
	/// </summary>
	internal static byte[] Pan(OverlandRecoveryTables t, bool y)
		=> t.Pan.SelectMany(p => BitConverter.GetBytes((ushort)(y ? p.Y : p.X))).ToArray();

	/// <summary>
	/// Null becomes the word "null" and an empty sequence becomes "", so Describe can tell an
	/// absent table from an empty one.
	/// </summary>
	internal static string Hex(IEnumerable<byte>? b) => b == null ? "null" : Convert.ToHexString([.. b]);
}
