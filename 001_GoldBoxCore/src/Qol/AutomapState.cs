using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using GoldBox.Core.Explore;

namespace GoldBox.Core.Qol;

/// <summary>
/// What the party has seen of each area, and the book's notes: a research
/// convenience that exists only on this side of the wire and never touches
/// the game's state.
///
/// Thread model: every access goes through the one lock -- tracking records
/// after a view draw, and the host reads it through Read.
/// </summary>
public sealed class AutomapState
{
    public const int IdLength = 3;

    public const int TextLength = 45;

    public const int Version = 1;

    /// <summary>
    /// How far ahead one sighting reaches: ranges zero through three, the
    /// party's square and up to three squares ahead, each with its open side
    /// squares.
    /// </summary>
    public const int SightDepth = 3;

    /// <summary>
    /// The record's version: bumps on every change, so the host can tell
    /// "nothing happened" with one integer comparison instead of a walk.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// Run f over the consistent state and answer its result: the one way any
    /// reader other than the recording thread looks at the record, so a
    /// consumer takes ONE lock and reads every field together instead of a
    /// lock of its own per access.
    /// </summary>
    public T Read<T>(System.Func<AutomapState, T> f)
    {
        lock (_lock)
        {
            return f(this);
        }
    }

    private readonly object _lock = new();

    /// <summary>
    /// Sorted keys keep MapIds and the JSON output in ascending id order.
    /// </summary>
    private readonly SortedDictionary<int, AutomapMapRecord> _maps = new();

    /// <summary>
    /// The maps tracked so far, ascending: the host lists exactly these.
    /// </summary>
    public IReadOnlyList<int> MapIds
    {
        get
        {
            // The keys are copied under the lock, so the caller holds a snapshot.
            lock (_lock) return [.. _maps.Keys];
        }
    }

    /// <summary>
    /// The record of one map, or null for an untracked id.
    /// </summary>
    public AutomapMapRecord? Map(int id)
    {
        lock (_lock) return _maps.GetValueOrDefault(id);
    }

    /// <summary>
    /// Creates an empty record on first use. Callers must already hold _lock.
    /// </summary>
    private AutomapMapRecord Get(int id)
    {
        if (!_maps.TryGetValue(id, out var record)) _maps[id] = record = new AutomapMapRecord();
        return record;
    }

    /// <summary>
    /// Nothing tracked at all, so a host with no evidence yet says "no
    /// exploration yet" instead of greying every map.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            // With no maps at all, All answers true. Maps that exist but hold nothing also count
            // as empty.
            lock (_lock) return _maps.Values.All(m => m.Empty);
        }
    }

    /// <summary>
    /// Forget everything: New game and Open, because one save's notes over
    /// another's squares would be silent errors.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _maps.Clear();
            Revision++;
        }
    }

    /// <summary>
    /// Record one sighting from position (x, y) facing facing: the square stood
    /// on is visited; it and each square ahead, up to SightDepth and stopping
    /// at a wall, are seen, together with every side square not walled off.
    /// </summary>
    public void Record(AreaMap map, int x, int y, int facing, bool areaMapAllowed)
    {
        // Bad input is refused before the lock, so nothing is created and Revision does not move.
        // A negative id stands for no area.
        if (map.Id < 0 || !AreaMap.InMap(x, y) || !Facing.IsCardinal(facing)) return;
        lock (_lock)
        {
            var record = Get(map.Id);
            // Once set for a map, this stays true. A later sighting with false never clears it.
            if (areaMapAllowed) record.AreaMapAllowed = true;
            // Squares are stored row-major, sixteen to a row: (3, 2) is index 35.
            record.VisitedBits[y * 16 + x] = true;
            int sx = x, sy = y, d = 0;
            while (true)
            {
                record.SeenBits[sy * 16 + sx] = true;
                // Side squares are checked at every depth, including the party's own square.
                foreach (var flank in new[] { Facing.Left(facing), Facing.Right(facing) })
                {
                    if (map.Wall(sx, sy, flank) == 0)
                    {
                        var fx = sx + Facing.DeltaX(flank);
                        var fy = sy + Facing.DeltaY(flank);
                        if (AreaMap.InMap(fx, fy)) record.SeenBits[fy * 16 + fx] = true;
                    }
                }
                // The flanks are marked before this test, so the last square reached still shows
                // its open sides. At most SightDepth + 1 squares lie along the line: four.
                if (d == SightDepth || map.Wall(sx, sy, facing) != 0) break;
                sx += Facing.DeltaX(facing);
                sy += Facing.DeltaY(facing);
                // Stepping off the map ends the sight, and that square is never marked.
                if (!AreaMap.InMap(sx, sy)) break;
                d++;
            }
            // This bumps on every sighting, even one that adds nothing new.
            Revision++;
        }
    }

    /// <summary>
    /// Record one square's note id and text, trimmed, upper-cased and clipped;
    /// an all-empty pair removes the square's note.
    /// </summary>
    public void SetNote(int id, int x, int y, string noteId, string text)
    {
        if (!AreaMap.InMap(x, y)) return;
        noteId = Clip(noteId, IdLength);
        text = Clip(text, TextLength);
        lock (_lock)
        {
            var record = Get(id);
            var key = y * 16 + x;
            // Removing a note that is absent is harmless, but Revision still bumps.
            if (noteId.Length == 0 && text.Length == 0) record.NoteMap.Remove(key);
            else record.NoteMap[key] = new AutomapNote(noteId, text);
            Revision++;
        }
    }

    private static string Clip(string s, int n)
    {
        // A null reads as empty. Trimming comes before the length cut, so "  ab " becomes "AB" and
        // spaces never use up the limit.
        s = (s ?? "").Trim().ToUpperInvariant();
        return s.Length > n ? s[..n] : s;
    }

    /// <summary>
    /// The record in the document's automap object: maps under their ids,
    /// seen and visited as hex, notes as lists -- only non-empty maps, and
    /// nothing at all for none. Versioned (format 1).
    /// </summary>
    public JsonNode? ToJson()
    {
        lock (_lock)
        {
            var maps = new JsonObject();
            foreach (var (id, m) in _maps)
            {
                // Maps with nothing in them are left out, so a record created by a read never
                // reaches the document.
                if (m.Empty) continue;
                var notes = new JsonArray();
                foreach (var (x, y, n) in m.Notes)
                    notes.Add(new JsonObject { ["x"] = x, ["y"] = y, ["id"] = n.Id, ["text"] = n.Text });
                var o = new JsonObject
                {
                    ["seen"] = Hex(m.SeenBits),
                    ["visited"] = Hex(m.VisitedBits),
                    ["areaMap"] = m.AreaMapAllowed,
                };
                if (notes.Count > 0) o["notes"] = notes;
                // Keys use the invariant culture so Load reads them back under NumberStyles.None.
                maps[id.ToString(CultureInfo.InvariantCulture)] = o;
            }
            // Null lets the document omit the automap object entirely when nothing was seen.
            return maps.Count == 0 ? null : new JsonObject { ["version"] = Version, ["maps"] = maps };
        }
    }

    /// <summary>
    /// Replace the record wholesale with what the document held (an absent or
    /// unreadable one clears it), dropping a map id that is not one. Wrong
    /// hex characters read as zero: the loader's job is to load, never to
    /// refuse.
    /// </summary>
    public void Load(JsonNode? node)
    {
        lock (_lock)
        {
            // The record is cleared first, so a malformed document leaves an empty record and
            // never a mix of two saves.
            _maps.Clear();
            Revision++;
            if (node?["maps"] is not JsonObject maps) return;
            foreach (var (key, raw) in maps)
            {
                // NumberStyles.None rejects signs and spaces: "-1" and " 5" are skipped, matching
                // the non-negative ids Record accepts.
                if (!int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ||
                    raw is not JsonObject o) continue;
                var m = Get(id);
                ReadHex(o["seen"], m.SeenBits);
                ReadHex(o["visited"], m.VisitedBits);
                // Anything but a JSON true reads as false.
                m.AreaMapAllowed = o["areaMap"] is JsonValue v && v.TryGetValue<bool>(out var allowed) && allowed;
                if (o["notes"] is JsonArray notes)
                    foreach (var n in notes)
                    {
                        if (n is not JsonObject no) continue;
                        var x = Int(no["x"]);
                        var y = Int(no["y"]);
                        // A note with a missing, non-integer or off-map coordinate is dropped.
                        if (x is null || y is null || !AreaMap.InMap(x.Value, y.Value)) continue;
                        var noteId = Clip(Str(no["id"]), IdLength);
                        var text = Clip(Str(no["text"]), TextLength);
                        // Notes are clipped exactly as SetNote clips them. An empty pair is
                        // skipped, and a later duplicate square overwrites an earlier one.
                        if (noteId.Length > 0 || text.Length > 0) m.NoteMap[y.Value * 16 + x.Value] = new AutomapNote(noteId, text);
                    }
            }
        }
    }

    private static int? Int(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<int>(out var x) ? x : null;

    private static string Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";

    /// <summary>
    /// Four bits make one character, first bit most significant: true, false, true, true is 8 | 2 |
    /// 1 = 11, written "b".
    /// </summary>
    private static string Hex(bool[] bits)
    {
        var chars = new char[bits.Length / 4];
        for (var i = 0; i < chars.Length; i++)
        {
            var v = (bits[i * 4] ? 8 : 0) | (bits[i * 4 + 1] ? 4 : 0) | (bits[i * 4 + 2] ? 2 : 0) | (bits[i * 4 + 3] ? 1 : 0);
            chars[i] = "0123456789abcdef"[v];
        }
        return new string(chars);
    }

    /// <summary>
    /// A short string leaves the remaining bits as they were, and extra characters are ignored.
    /// Both letter cases are accepted.
    /// </summary>
    private static void ReadHex(JsonNode? n, bool[] bits)
    {
        var hex = Str(n);
        for (var i = 0; i < hex.Length && i * 4 < bits.Length; i++)
        {
            var v = System.Convert.ToInt32(char.IsAsciiHexDigit(hex[i]) ? hex[i].ToString() : "0", 16);
            // 8 >> b walks 8, 4, 2, 1, mirroring the order Hex writes.
            for (var b = 0; b < 4; b++) bits[i * 4 + b] = (v & (8 >> b)) != 0;
        }
    }
}
