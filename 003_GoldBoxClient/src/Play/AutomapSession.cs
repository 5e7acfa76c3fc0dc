using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Qol;
using GoldBox.Data.Games;
using GoldBox.Data.Module;
using GoldBox.Data.Por;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

namespace GoldBox.Client.Play;

/// <summary>
/// Owns the QOL automap's lifetime. The map state lives in <see cref="AutomapState"/> under the QOL save section <see cref="SectionKey"/>.
/// </summary>
public sealed class AutomapSession
{
    /// <summary>
    /// The map state is saved and restored under this key in the QOL save sections.
    /// </summary>
    public const string SectionKey = "automap";
    public const int PanelSize = 200;
    public const int PanelCell = 12;

    private readonly ClientSettings _settings;
    private PorGame _game;
    private bool _restored;
    private int _restoredRevision;
    private readonly Dictionary<int, AreaMap> _maps = new();
    private IGameContent _mapsOf;
    private readonly Action _saved;

    /// <summary>Where the automap panel is drawn: a square frame.</summary>
    private readonly IndexedFrame _panel = new(PanelSize, PanelSize);

    public AutomapSession(ClientSettings settings, QolSaveSections qol, Action saved = null)
    {
        _settings = settings;
        // Without a callback, each overlay change is persisted through the settings' own save.
        _saved = saved ?? settings.Save;
        Tracker = new AutomapTracker(State, () => settings.Automap);
        qol.Register(SectionKey, State.ToJson, Read, null);
    }

    public AutomapState State { get; } = new();

    public AutomapTracker Tracker { get; }

    public ClientSettings Settings => _settings;

    public PorGame Game => _game;

    private void Read(JsonNode node)
    {
        State.Load(node);
        // The revision at restore time lets Attach tell whether the map changed after the load.
        _restored = true;
        _restoredRevision = State.Revision;
    }

    /// <summary>
    /// Attaches a game. The map state is kept only when it was just restored from a save and has not changed since; otherwise it is cleared.
    /// </summary>
    public void Attach(PorGame g)
    {
        // Reattaching the same game keeps both the map state and the tracker as they are.
        if (ReferenceEquals(g, _game))
            return;
        // Restored state survives only if nothing changed it since the load; otherwise the new
        // game starts with an empty map.
        if (!_restored || State.Revision != _restoredRevision)
            State.Clear();
        // A restore counts only for the first attach after it.
        _restored = false;
        _game = g;
        Tracker.Attach(g.Loop);
    }

    public bool AllowedHere(PorGame g) => _settings.AutomapEverywhere || g.Memory.Read(0x49FB) == 0;

    public bool Shows(int id) => _settings.AutomapEverywhere || (State.Map(id)?.AreaMapAllowed ?? false);

    /// <summary>
    /// The game's area map: the live one when it is the area asked for, otherwise loaded from disk and cached per game content. Null where it cannot be loaded.
    /// </summary>
    public AreaMap MapOf(PorGame g, int id)
    {
        AreaMap live = g.Loop.Map;
        if (live != null && live.Id == id)
            return live;
        // The cache belongs to one game content, so switching content drops every cached map.
        if (_mapsOf != g.Content)
        {
            _maps.Clear();
            _mapsOf = g.Content;
        }
        if (!_maps.TryGetValue(id, out AreaMap map))
        {
            try
            {
                // When the content names no disk for this map, the disk in game memory is used.
                map = g.Content.LoadMap(g.Content.MapDisk(id) ?? g.Memory.Disk, id);
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is ArgumentException)
            {
                map = null;
            }
            // Failed loads are cached as null too, so a missing map is not retried on every call.
            _maps[id] = map;
        }
        return map;
    }

    public static int? CurrentMap(PorGame g)
    {
        // Gives a map only in the 3D view and only for a non-negative id.
        if (g.Loop.InView3D && g.Loop.Map is { } map && map.Id >= 0)
            return map.Id;
        return null;
    }

    public static (int, int)? OverlandSquare(PorGame g)
    {
        if (!OverlandUi.Shown(g) || OverlandUi.Column(g) is not int column)
            return null;
        (int x, int y) = Overland.Position(g.Memory);
        // The sum wraps to a signed byte, e.g. column 100 plus x 50 gives -106.
        return ((sbyte)(column + x), y);
    }

    public AutomapOverlay Overlay
    {
        // Events is used only while an event overlay exists; any other stored value falls back to
        // Notes.
        get => _settings.AutomapOverlay switch
        {
            "none" => AutomapOverlay.None,
            "events" when AutomapRender.EventOverlay != null => AutomapOverlay.Events,
            _ => AutomapOverlay.Notes,
        };
        set
        {
            _settings.AutomapOverlay = value switch
            {
                AutomapOverlay.None => "none",
                AutomapOverlay.Events => "events",
                _ => "notes",
            };
            _saved();
        }
    }

    public void NextOverlay()
    {
        // Cycles Notes, None, Events, then back to Notes, skipping Events when there is no event
        // overlay.
        Overlay = Overlay switch
        {
            AutomapOverlay.Notes => AutomapOverlay.None,
            AutomapOverlay.None when AutomapRender.EventOverlay != null => AutomapOverlay.Events,
            _ => AutomapOverlay.Notes,
        };
    }

    /// <summary>
    /// The side panel: the overland while it is shown, otherwise the party's own map. Null when the panel is off or no game is attached.
    /// </summary>
    public IndexedFrame Panel(OverlandArt overland)
    {
        if (!_settings.Automap || !_settings.AutomapPanel || _game is not PorGame game)
            return null;
        // The same frame is reused and returned on every call, so it is cleared first.
        _panel.Clear(0);
        if (!AllowedHere(game))
        {
            TinyFont.Draw(_panel, 8, 8, "NO MAP HERE", 7);
            return _panel;
        }
        // The overland view wins over the area map whenever both could be drawn.
        if (OverlandSquare(game) is (int, int) square && game.Content.Overland() is OverlandMap world && overland != null)
        {
            // The last flag flips every 400 ms, so the marker blinks.
            AutomapRender.DrawOverland(_panel, PanelCell, 28, 4, world, t => overland.Art.Tile(t, true)?.Pixels, game.Memory.Read, square, Environment.TickCount64 / 400 % 2 == 0);
            return _panel;
        }
        if (CurrentMap(game) is int id && MapOf(game, id) is AreaMap map)
        {
            EclPartyPosition p = game.Memory.Position;
            State.Read(s =>
            {
                AutomapRender.DrawMap(_panel, 4, 4, PanelCell, map, s.Map(id), _settings.AutomapReveal, (p.X, p.Y, p.Facing), null, Overlay);
                // The value is unused; the callback has to return something.
                return 0;
            });
        }
        return _panel;
    }

    public string ExportFolder
    {
        get
        {
            string folder = _settings.AutomapExportFolder;
            return string.IsNullOrEmpty(folder) ? DefaultExportFolder : folder;
        }
    }

    public static string DefaultExportFolder => Path.Combine(ClientSettings.SavesFolder, SectionKey);

    /// <summary>
    /// The picture the export writes: the map on the left and a line of text per note to the right of it.
    /// </summary>
    public static IndexedFrame ExportFrame(int id, AreaMap map, AutomapMapRecord record, bool reveal, (int, int, int)? party, AutomapOverlay overlay)
    {
        // A header line and then a blank line come before the notes.
        var lines = new List<(string Text, byte Color)> { ($"MAP {id}", 15), ("", 0) };
        foreach ((int x, int y, AutomapNote note) in record?.Notes ?? Array.Empty<(int, int, AutomapNote)>())
        {
            lines.Add(($"{(note.Id.Length > 0 ? note.Id : "*")} {x},{y}", 13));
            // Note text is split into 29-character pieces, e.g. 70 characters give lines of 29, 29
            // and 12.
            for (int i = 0; i < note.Text.Length; i += 29)
                lines.Add(("  " + note.Text.Substring(i, Math.Min(29, note.Text.Length - i)), 7));
        }
        // At least PanelSize tall, and 7 pixels per line, e.g. 30 lines give 8 + 210 + 4 = 222.
        int height = Math.Max(PanelSize, 8 + lines.Count * 7 + 4);
        var frame = new IndexedFrame(320, height);
        AutomapRender.DrawMap(frame, 4, 4, PanelCell, map, record, reveal, party, null, overlay);
        for (int i = 0; i < lines.Count; i++)
            TinyFont.Draw(frame, 202, 6 + i * 7, lines[i].Text, lines[i].Color);
        return frame;
    }

    /// <summary>Writes the map as a PNG into <see cref="ExportFolder"/> and returns its path.</summary>
    public string Export(PorGame g, int id)
    {
        // Throws when the map cannot be loaded.
        AreaMap map = MapOf(g, id) ?? throw new IOException($"map {id} not found");
        EclPartyPosition p = g.Memory.Position;
        (int, int, int)? party = CurrentMap(g) == id ? (p.X, p.Y, p.Facing) : null;
        IndexedFrame frame = State.Read(s => ExportFrame(id, map, s.Map(id), _settings.AutomapReveal, party, Overlay));
        Directory.CreateDirectory(ExportFolder);
        // Invariant culture keeps the digits plain; D2 pads ids, e.g. 7 becomes "07".
        string path = Path.Combine(ExportFolder, string.Create(CultureInfo.InvariantCulture, $"map-{id:D2}-{DateTime.Now:yyyyMMdd-HHmmss}.png"));
        File.WriteAllBytes(path, IndexedPng.Encode(frame.Width, frame.Height, frame.Pixels, IndexedPng.EgaPalette));
        return path;
    }
}
