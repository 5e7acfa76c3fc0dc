using System.Text;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Game;

namespace GoldBox.Core.Ecl;

/// <summary>
/// The VM's memory: three word-cell areas, the loaded script block and the
/// special addresses. Reads and writes of the character view go to the
/// current party member's record.
/// </summary>
public sealed class EclMemory
{
    /// <summary>
    /// The VM's work areas:
    ///   4900: the save file's leading save variables and global flags;
    ///   6B00: the character view;
    ///   9700: a further working area.
    /// </summary>
    public const ushort Area4900 = 0x4900;
    /// <summary>
    /// End bounds are inclusive: 0x4900..0x4CFF and 0x6B00..0x6EFF are 1024 cells each, and
    /// 0x9700..0x98FF is 512.
    /// </summary>
    public const ushort Area4900End = 0x4D00 - 1;
    public const ushort Area6B00 = 0x6B00;
    public const ushort Area6B00End = 0x6F00 - 1;
    public const ushort Area9700 = 0x9700;
    public const ushort Area9700End = 0x9900 - 1;

    private readonly ushort[] _cells4900, _cells6B00, _cells9700;
    private readonly byte[] _script;

    /// <summary>
    /// The SotSB and CotAB text rules apply: a cell whose low byte is 0 but
    /// which is not itself 0 reads as a NUL character rather than ending the
    /// text, and an empty text is stored without a diagnostic.
    /// </summary>
    private bool LateText => _sotsb || _cotab;

    private readonly GoldBox.Core.Ecl.Profiles.EclMemoryRegion _globals, _view, _third, _scriptRegion;
    private readonly bool _sotsb, _cotab;

    /// <summary>How undefined reads and failed name accesses are resolved.</summary>
    public EclVmPolicy Policy { get; }

    /// <summary>The programs' binary profile: their base cells, records and regions.</summary>
    public EclProfile Profile { get; }

    /// <summary>
    /// The party whose current member the character-view redirections read
    /// and write.
    /// </summary>
    public EclParty? Party { get; set; }

    /// <summary>
    /// The last disk-select value the VM stored. The VM stores it only;
    /// the interpreter does nothing more than asking the UI to act when
    /// its value changes.
    /// </summary>
    public byte Disk { get; set; } = 0;

    /// <summary>The disk value before the last disk-select store.</summary>
    public byte PreviousDisk { get; set; } = 0;

    /// <summary>External input that the movement handler folds into its accepted-entry mask.</summary>
    public bool Ds84D3 { get; set; }

    /// <summary>
    /// External input that blocks movement while combat is active.
    /// </summary>
    public bool Ds84D2 { get; set; }

    /// <summary>
    /// The flag the menu decoder sets while a one-frame animation is in
    /// progress.
    /// </summary>
    public bool MenuAnimates { get; set; }

    /// <summary>
    /// The value the marker redraw writes to the marker cell.
    /// </summary>
    public int MarkerCounter { get; set; }

    /// <summary>
    /// The facing stored with the last marker redraw.
    /// </summary>
    public byte? MarkerFacing { get; set; }

    /// <summary>
    /// Whether two avatar sprites are showing at the same square.
    /// </summary>
    public bool MarkerDrawnTwice { get; set; }

    /// <summary>
    /// Set by the party-file load notifications and cleared by the transition
    /// path.
    /// </summary>
    public bool FilesLoadedSinceSwitch { get; set; }

    /// <summary>
    /// Whether the graphics screen has been shown at least once.
    /// </summary>
    public bool PictureShown { get; set; }

    /// <summary>
    /// The persisted first-display gate for the graphics screen.
    /// </summary>
    public bool PictureArmed { get; set; }

    /// <summary>
    /// Whether the encounter art window is up.
    /// </summary>
    public bool EncounterSpriteUp { get; set; }

    /// <summary>
    /// Whether the possible-encounter close-up window is up.
    /// </summary>
    public bool CloseUpUp { get; set; }

    /// <summary>The load index of the close-up head.</summary>
    public byte CloseUpHead { get; set; }

    /// <summary>The slot for the encounter sprite.</summary>
    public byte EncounterSprite { get; set; }

    /// <summary>
    /// Clears the encounter and close-up window state.
    /// </summary>
    public void ClearEncounterDraw() { EncounterSpriteUp = false; CloseUpUp = false; }

    /// <summary>
    /// Whether the area map is shown.
    /// </summary>
    public bool AreaMapShown { get; set; }

    /// <summary>The screen-redraw requests raised by the writes executed so far.</summary>
    public ViewRedraw ViewRedrawFlags { get; set; }

    /// <summary>
    /// The value an undefined read returns instead of the policy's undefined
    /// value, when set.
    /// </summary>
    public ushort? UndefinedReadResidue { get; set; }

    /// <summary>
    /// Written fires on every cell and record store, including unchanged values.
    /// </summary>
    public event Action<EclMemoryWrite>? Written;
    public event Action<string>? Diagnostic;
    public event Action<ushort, ushort>? SkyCeilingWritten;

    /// <summary>Raised with the wall slot (1-3) and wall set when a view wall cell gets a value above 128.</summary>
    public event Action<int, int>? WallSetRequested;

    /// <summary>
    /// The party's own position and heading, which the special position
    /// addresses read and write.
    /// </summary>
    public EclPartyPosition Position { get; } = new();

    /// <summary>
    /// The spell counters shared by the VM.
    /// </summary>
    public SpellGlobals SpellGlobals { get; } = new();

    public EclMemory(EclVmPolicy? policy = null, EclProfile? profile = null)
    {
        // With no arguments, the default policy and profile are used.
        Policy = policy ?? EclVmPolicy.Default;
        Profile = profile ?? EclProfiles.Default;
        _sotsb = Profile.Handlers == EclHandlerSet.Sotsb;
        _cotab = Profile.Handlers == EclHandlerSet.Cotab;
        // Single throws unless exactly one region contains each base cell and exactly three 16-bit
        // regions exist, and exactly one 8-bit region exists.
        var cellRegions = Profile.Regions.Where(r => r.CellBits == 16).ToList();
        _view = cellRegions.Single(r => InRegion(r, Profile.Cells.CharacterView));
        _globals = cellRegions.Single(r => InRegion(r, Profile.Cells.ViewFlag));
        _third = cellRegions.Single(r => r != _view && r != _globals);
        _scriptRegion = Profile.Regions.Single(r => r.CellBits == 8);
        _cells4900 = new ushort[_globals.Cells];
        _cells6B00 = new ushort[_view.Cells];
        _cells9700 = new ushort[_third.Cells];
        _script = new byte[Profile.ScriptAreaSize];
    }

    /// <summary>The loaded/current script block region.</summary>
    public Span<byte> ScriptArea => _script;

    /// <summary>
    /// Writes through these spans skip Written and all side effects.
    /// </summary>
    public Span<ushort> Cells4900 => _cells4900;
    public Span<ushort> Cells6B00 => _cells6B00;
    public Span<ushort> Cells9700 => _cells9700;

    /// <summary>The game mode, set from the view flag's writes.</summary>
    public byte GameMode { get; set; }

    /// <summary>The game mode before the last view-flag change.</summary>
    public byte PreviousGameMode { get; set; }

    /// <summary>
    /// A party member is missing: the next read of the member-state cell
    /// returns 0.
    /// </summary>
    public bool MemberMissing { get; set; }

    /// <summary>
    /// The play screen's last drawn view.
    /// </summary>
    public byte ViewMode { get; set; } = 1;

    /// <summary>
    /// The view mode value before the current view-mode transition.
    /// </summary>
    public byte PreviousViewMode { get; set; } = 1;

    /// <summary>
    /// The interface's last-switched state.
    /// </summary>
    public byte InterfaceState { get; set; } = 4;

    /// <summary>
    /// The time-evolution system's mode (1, normal).
    /// </summary>
    public byte GameSpeed { get; set; } = 1;

    /// <summary>
    /// Whether TYPE writes text.
    /// </summary>
    public bool TypesText { get; set; } = true;

    /// <summary>Last value stored by writes to special addresses that have no cell.</summary>
    public Dictionary<ushort, ushort> SpecialWriteValues { get; } = [];

    /// <summary>The name of the profile region that holds the address, or "special".</summary>
    public string Region(ushort a)
    {
        // The first region in profile order that contains the address wins.
        foreach (var r in Profile.Regions)
            if (a >= r.Start && a <= r.End) return r.Name;
        return "special";
    }

    /// <summary>
    /// The address's area by the fixed area bounds.
    /// </summary>
    public static string RegionOf(ushort a) => a switch
    {
        >= Area4900 and <= Area4900End => "4900",
        >= Area6B00 and <= Area6B00End => "6B00",
        >= Area9700 and <= Area9700End => "9700",
        >= 0x9900 and <= 0xB6FF => "script",
        _ => "special",
    };

    /// <summary>The script byte at a code address, or null past the loaded area.</summary>
    public byte? FetchCode(int address)
    {
        // Masking to 16 bits makes an address below ScriptBase wrap to a large offset instead of a
        // negative one. One below the base gives 0xFFFF, which lies past any shorter area, so the
        // result is null.
        int offset = (address - Profile.ScriptBase) & 0xFFFF;
        return offset < _script.Length ? _script[offset] : null;
    }

    private bool InView(ushort a) => a >= _view.Start && a <= _view.End;

    /// <summary>
    /// The current non-redirected cell value, when the address has cell
    /// storage; null otherwise.
    /// </summary>
    public ushort? Cell(ushort a)
    {
        // Script bytes are widened to words. Other cells are returned as stored, with no
        // redirection.
        if (a >= _globals.Start && a <= _globals.End) return _cells4900[a - _globals.Start];
        if (InView(a)) return _cells6B00[a - _view.Start];
        if (a >= _third.Start && a <= _third.End) return _cells9700[a - _third.Start];
        if (a >= _scriptRegion.Start && a <= _scriptRegion.End) return _script[a - _scriptRegion.Start];
        return null;
    }

    /// <summary>
    /// Reads an address: the character-view redirections first, then the
    /// cells, then the special addresses.
    /// </summary>
    public ushort Read(ushort a)
    {
        if (InView(a))
        {
            if (_sotsb ? TryRedirectReadSotsb(a, out var v) : _cotab ? TryRedirectReadCotab(a, out v) : TryRedirectRead(a, out v))
                return v;
        }
        // This comes before the cell lookup, so under SotSB the facing shadows any cell stored at
        // this address.
        if (_sotsb && a == 19434) return Position.Facing;
        if (Cell(a) is { } cell) return cell;
        switch (a)
        {
            case 49227: return (ushort)(sbyte)Position.X;
            case 49228: return (ushort)(sbyte)Position.Y;
            case 49229:
                // Facing is stored doubled (see the 49229 write), so reads halve it. The exception
                // is SotSB while the view-flag cell is 0, which reads the doubled value. A write
                // of 3 stores 6, which reads back as 3, or as 6 in that SotSB case.
                return !_sotsb || _cells4900[Profile.Cells.ViewFlag - _globals.Start] != 0
                    ? (ushort)(Position.Facing / 2)
                    : Position.Facing;
            case 49230: return Position.WallAhead;
            case 49231: return Position.EventByte;
            case 829: return Position.Facing;
            case 177: case 251: case 252: return 0;
            default:
                // 49241 writes are recorded in SpecialWriteValues, but reads of it still take the
                // undefined path.
                return UndefinedRead(a is 863 or 49241
                    ? $"read of ${a:X4}: the reader has a case for it but sets no value (stack residue)"
                    : $"read of unlisted special address ${a:X4}: undefined (stack residue)");
        }
    }

    private ushort UndefinedRead(string what)
    {
        // A set residue takes the place of the policy value.
        var v = UndefinedReadResidue ?? Policy.UndefinedValue;
        Diag($"[?] {what}, using {v}{(UndefinedReadResidue.HasValue ? " (previous COMPARE read)" : "")}");
        return v;
    }

    /// <summary>
    /// Writes an address: a cell (with the view's side effects), a special
    /// position address, a recorded special value, or a diagnostic no-op.
    /// </summary>
    public void Write(ushort a, ushort value)
    {
        // This must run before StoreCell, because afterwards the cell already holds the new value
        // and no change could be seen. CotAB value 0 selects mode 3; any other change selects mode
        // 4.
        if ((_sotsb || _cotab) && a == Profile.Cells.ViewFlag && _cells4900[a - _globals.Start] != value)
        {
            PreviousGameMode = GameMode;
            GameMode = (byte)(_cotab && value == 0 ? 3 : 4);
        }
        if (StoreCell(a, value))
        {
            // The sky cells are globals offsets 253 and 254. They request a redraw on every store,
            // even when the value is unchanged.
            int sky = _globals.Start + 253;
            if (a == sky || a == sky + 1)
            {
                ViewRedrawFlags |= ViewRedraw.Sky;
                SkyCeilingWritten?.Invoke(a, value);
            }
            // Side effects run after the store, so the view cell and the record both hold the new
            // value.
            if (InView(a))
            {
                if (_sotsb) WriteSideEffectsSotsb(a, value);
                else if (_cotab) WriteSideEffectsCotab(a, value);
                else WriteSideEffects(a, value);
            }
            return;
        }
        // Redraw flags are set before the switch, so they are set even when the value is
        // unchanged.
        if (a is 49227 or 49228 or 49229) ViewRedrawFlags |= ViewRedraw.Position;
        else if (a is 49241 or 49247) ViewRedrawFlags |= ViewRedraw.Backdrop;
        ushort old;
        switch (a)
        {
            case 49227:
                old = Position.X;
                Position.X = (byte)value;
                Written?.Invoke(new(a, "special", old, Position.X));
                return;
            case 49228:
                old = Position.Y;
                Position.Y = (byte)value;
                Written?.Invoke(new(a, "special", old, Position.Y));
                return;
            case 49229:
                old = (ushort)(Position.Facing / 2);
                // Facing is kept as twice the quarter turn: 5 becomes 1 and stores 2. Written
                // reports the quarter value.
                Position.Facing = (byte)(value % 4 * 2);
                Written?.Invoke(new(a, "special", old, (ushort)(value % 4)));
                return;
            case 184: case 185: case 990: case 49241: case 49247:
                // Only these two addresses keep the low byte alone; 184, 185 and 990 store the
                // full word.
                if (a is 49241 or 49247) value &= 0xFF;
                // With no earlier value, old stays 0.
                SpecialWriteValues.TryGetValue(a, out old);
                SpecialWriteValues[a] = value;
                Written?.Invoke(new(a, "special", old, value));
                return;
            case 177: case 251: case 252: case 53282:
                return;
            default:
                Diag($"write ${a:X4} = {value} to an unlisted special address ignored");
                return;
        }
    }

    /// <summary>
    /// Writes a cell raw, without the Write method's side effects.
    /// </summary>
    public bool StoreRaw(ushort a, ushort value) => StoreCell(a, value);

    /// <summary>
    /// Areas are checked in this order. A script cell keeps only the low byte, and Written reports
    /// that truncated value. Returns false when the address has no storage.
    /// </summary>
    private bool StoreCell(ushort a, ushort value)
    {
        bool Record(ushort[] cells, int start, string name)
        {
            var old = cells[a - start];
            cells[a - start] = value;
            Written?.Invoke(new(a, name, old, value));
            return true;
        }
        if (a >= _globals.Start && a <= _globals.End) return Record(_cells4900, _globals.Start, _globals.Name);
        if (InView(a)) return Record(_cells6B00, _view.Start, _view.Name);
        if (a >= _third.Start && a <= _third.End) return Record(_cells9700, _third.Start, _third.Name);
        if (a >= _scriptRegion.Start && a <= _scriptRegion.End)
        {
            var old = _script[a - _scriptRegion.Start];
            _script[a - _scriptRegion.Start] = (byte)value;
            Written?.Invoke(new(a, "script", old, (byte)value));
            return true;
        }
        return false;
    }

    /// <summary>
    /// The party's current member, whose record the character views read
    /// through. Without one, the diagnostic makes the fallback to the plain
    /// cell visible.
    /// </summary>
    private EclCharacter? CurrentCharacter(ushort a)
    {
        var c = Party?.Current;
        // Some callers invoke this only for its diagnostic and ignore the result.
        if (c == null) Diag($"[?] ${a:X4} maps to the current character's record, but no character is current: cell used");
        return c;
    }

    /// <summary>
    /// Reads a character-view address through the current character's
    /// record (default layout).
    /// </summary>
    private bool TryRedirectRead(ushort a, out ushort v)
    {
        v = 0;
        switch (a)
        {
            case 28178: v = Disk; return true;
            case 28081 or 28084:
                {
                    var p = Party;
                    // Without a current member, the diagnostic is raised and the read falls back
                    // to the cell.
                    if (p?.Current != null) { v = (ushort)p.CurrentIndex; return true; }
                    CurrentCharacter(a); return false;
                }
            case 27661:
                Diag($"[?] read of $6C0D: undefined in the program (case present, value never set), using {Policy.UndefinedValue}");
                v = Policy.UndefinedValue; return true;
        }
        // -1 means the address is not redirected and falls back to the plain cell. 27648, 27660
        // and 28111 map to 0 only to pass this filter; their values are computed below.
        int rec = a switch
        {
            27416 => 20,
            27547 => 110,
            27552 => 115,
            >= 27557 and <= 27564 => 0x77 + (a - 27557),
            27576 => 132,
            27579 or 27581 or 27583 or 27585 or 27587 => 136 + (a - 27579),
            27608 => 160,
            27639 => 184,
            27641 => 186,
            27648 or 27660 or 28111 => 0,
            27675 => 284,
            _ => -1,
        };
        if (rec < 0) return false;
        var c = CurrentCharacter(a);
        if (c is null) return false;
        switch (a)
        {
            case 27552: case 27608: v = (ushort)(sbyte)c[rec]; return true;
            case 27579: case 27581: case 27583: case 27585: case 27587: case 27639: v = c.Word(rec); return true;
            case 27648:
                // A nonzero byte 269 gives 1; zero gives 128.
                v = (ushort)(c[269] != 0 ? 1 : 128); return true;
            case 27660:
                // Byte 270 = 0 with 271 ≠ 0 gives 128, byte 270 = 1 gives 129, and anything else
                // gives 0.
                v = (ushort)(c[270] == 0 && c[271] != 0 ? 128 : c[270] == 1 ? 129 : 0); return true;
            case 28111:
                // Record byte 21 maps to years: 10 gives 25 and 17 gives 55. Values outside 3..25
                // fall to the policy value.
                int? age = c[21] switch { 3 => 0, 4 => 5, 5 => 10, 6 => 15, 7 => 20, >= 8 and <= 12 => 25, 13 => 30, 14 => 35, 15 => 40, 16 => 50, 17 => 55, >= 18 and <= 25 => 60, _ => null };
                if (age is null) Diag($"[?] $6DCF for record 0x15 = {c[21]}: undefined, using {Policy.UndefinedValue}");
                v = (ushort)(age ?? Policy.UndefinedValue); return true;
            default: v = c[rec]; return true;
        }
    }

    /// <summary>The side effects of a character-view write (default layout).</summary>
    private void WriteSideEffects(ushort a, ushort value)
    {
        switch (a)
        {
            case 27392:
                // Only a 0 sets the flag; no value here clears it.
                if (value == 0) Ds84D3 = true;
                return;
            case 28178:
                PreviousDisk = Disk;
                Disk = (byte)value;
                return;
            case 28194 or 28196 or 28198:
                // 28194, 28196 and 28198 give slots 1, 2 and 3. A value of 200 requests wall set
                // 72; exactly 128 requests nothing.
                if (value > 128) WallSetRequested?.Invoke(1 + (a - 28194) / 2, value & 127);
                return;
        }
        // Addresses outside this list keep only the plain cell. Filtering first also keeps the
        // no-character diagnostic to redirected addresses.
        if (a is not (>= 27424 and <= 27504 or 27576 or 27579 or 27581 or 27583 or 27585 or 27587 or 27639 or 27641 or 27648 or 27660))
            return;
        // This runs before the character lookup, so the flag is set even when no member is
        // current.
        if (a == 27648 && value == 0) Ds84D2 = true;
        var c = CurrentCharacter(a);
        if (c == null) return;
        switch (a)
        {
            case >= 27424 and <= 27504:
                // 27424..27504 maps to record bytes 24..104, 81 bytes in all.
                SetRecordByte(c, a, 24 + (a - 27424), (byte)value);
                return;
            case 27576:
                // Values above 178 are lowered by 50 before storing: 200 stores 150, while 178
                // stores 178.
                SetRecordByte(c, a, 132, (byte)(value > 178 ? value - 50 : value));
                return;
            case 27579 or 27581 or 27583 or 27585 or 27587 or 27639:
                {
                    int field = a == 27639 ? 184 : 136 + (a - 27579);
                    var old = c.Word(field);
                    c.SetWord(field, value);
                    Written?.Invoke(new(a, "char", old, value));
                    return;
                }
            case 27641:
                SetRecordByte(c, a, 186, (byte)value);
                return;
            case 27648:
                // Values below 128 leave the record alone. Any value of 128 or more clears byte
                // 269, so a later read gives 128; 135 also sets byte 268 to 7.
                if (value >= 128)
                {
                    SetRecordByte(c, a, 269, 0);
                    if (value == 135) SetRecordByte(c, a, 268, 7);
                }
                return;
            case 27660:
                switch (value)
                {
                    // These three values invert the 27660 read (0, 128, 129). Any other value
                    // changes nothing.
                    case 0: SetRecordByte(c, a, 270, 0); SetRecordByte(c, a, 271, 0); return;
                    case 128: SetRecordByte(c, a, 270, 0); SetRecordByte(c, a, 271, 1); return;
                    case 129: SetRecordByte(c, a, 270, 1); SetRecordByte(c, a, 271, 1); return;
                }
                return;
        }
    }

    /// <summary>
    /// Written carries the view address, not the record offset.
    /// </summary>
    private void SetRecordByte(EclCharacter c, ushort a, int field, byte value)
    {
        var old = c[field];
        c[field] = value;
        Written?.Invoke(new(a, "char", old, value));
    }

    private void SetRecordWord(EclCharacter c, ushort a, int field, ushort value)
    {
        var old = c.Word(field);
        c.SetWord(field, value);
        Written?.Invoke(new(a, "char", old, value));
    }

    /// <summary>
    /// Reads a character-view address through the current character's
    /// record (SotSB layout).
    /// </summary>
    private bool TryRedirectReadSotsb(ushort a, out ushort v)
    {
        v = 0;
        int b = a - _view.Start;
        switch (b)
        {
            case 786: v = Disk; return true;
            // Offset 830 always reads the plain cell.
            case 830: return false;
            case 689 or 692:
                {
                    var p = Party;
                    if (p == null) { CurrentCharacter(a); return false; }
                    // With no current member, the member count is returned instead, truncated to a
                    // byte.
                    v = (byte)(p.Current != null ? p.CurrentIndex : p.Members.Count);
                    return true;
                }
            case 269:
                v = UndefinedRead($"read of ${a:X4}: the reader has a case for it but sets no value (stack residue)");
                return true;
            // The flag is left set, so every later read of this cell returns 0 until something
            // else clears it.
            case 256 when MemberMissing:
                v = 0;
                return true;
        }
        if (b is not (21 or 24 or 25 or 114 or 115 or 118 or 155 or 160 or (>= 165 and <= 172)
            or 184 or 187 or 189 or 191 or 193 or 195 or 197 or 201 or 202 or 203 or 204 or 207 or 208
            or 214 or 216 or 247 or 249 or 256 or 268 or 281 or 283 or 719))
            return false;
        var c = CurrentCharacter(a);
        if (c == null) return false;
        v = b switch
        {
            21 => c[19],
            24 => c[25],
            25 => c[27],
            114 => (ushort)(sbyte)c[107],
            115 => (ushort)(sbyte)c[108],
            118 => c[112],
            155 => c[233],
            160 => (ushort)(sbyte)c[238],
            >= 165 and <= 172 => c[243 + (b - 165)],
            184 => c[255],
            187 or 189 or 191 or 193 or 195 or 197 => c.Word(259 + (b - 187)),
            201 => SotsbLevelPair(c, 285, 278),
            202 => SotsbLevelPair(c, 280, 273),
            203 => SotsbLevelPair(c, 286, 279),
            204 => SotsbLevelPair(c, 282, 275),
            207 => SotsbLevelPair(c, 283, 276),
            208 => SotsbLevelPair(c, 284, 277),
            214 => (ushort)(sbyte)c[287],
            216 => (ushort)(sbyte)c[288],
            247 => c.Word(334),
            249 => c[336],
            256 => (ushort)(c[422] switch { 0 => 1, 3 => 6, 4 => 5, 5 => 4, 6 => 3, 7 => 7, 8 => 2, _ => 0 }),
            268 => (ushort)(c[424] == 0 && c[425] != 0 ? 128 : c[424] == 1 ? 129 : 0),
            281 => c[437],
            283 => c[438],
            _ => SotsbAgeTable(a, c),
        };
        return true;
    }

    /// <summary>
    /// SotSB and CotAB key the age table on record byte 27; the default layout uses byte 21.
    /// </summary>
    private ushort SotsbAgeTable(ushort a, EclCharacter c)
    {
        int? age = c[27] switch { 3 => 0, 4 => 5, 5 => 10, 6 => 15, 7 => 20, >= 8 and <= 12 => 25, 13 => 30, 14 => 35, 15 => 40, 16 => 50, 17 => 55, >= 18 and <= 25 => 60, _ => null };
        if (age is { } years) return (ushort)years;
        return UndefinedRead($"read of ${a:X4} for record 0x1B = {c[27]}: the table sets no value (stack residue)");
    }

    /// <summary>
    /// The flagged byte is added only while the second class is active. Both bytes are signed:
    /// active with 2 and 5 gives 7, inactive gives 5, and -1 alone gives 0xFFFF.
    /// </summary>
    private static ushort SotsbLevelPair(EclCharacter c, int flagged, int plain)
        => (ushort)(SotsbSecondClassActive(c) * (sbyte)c[flagged] + (sbyte)c[plain]);

    /// <summary>1 when the character's second class is active (SotSB layout), else 0.</summary>
    public static int SotsbSecondClassActive(EclCharacter c)
    {
        int level = 0;
        // The first nonzero byte of 273..278 is taken as the level. If all six are zero, the loop
        // stops at i = 6 and byte 279 is used.
        if (c[107] == 6)
        {
            int i = 0;
            while (i < 6 && c[273 + i] == 0) i++;
            level = (sbyte)c[273 + i];
        }
        // Both sides are compared signed, so a stored 0xFF counts as -1.
        return level > (sbyte)c[239] ? 1 : 0;
    }

    /// <summary>The side effects of a character-view write (SotSB layout).</summary>
    private void WriteSideEffectsSotsb(ushort a, ushort value)
    {
        int b = a - _view.Start;
        switch (b)
        {
            case 0:
                if (value == 0) Ds84D3 = true;
                return;
            case 786:
                PreviousDisk = Disk;
                // SotSB stores half the low byte, rounded up: 1→1, 2→1, 3→2, 0→0, 255→128.
                Disk = (byte)(((value & 0xFF) + 1) / 2);
                return;
            case 802 or 804 or 806:
                if (value > 128) WallSetRequested?.Invoke(1 + (b - 802) / 2, value & 127);
                return;
        }
        if (b is not ((>= 27 and <= 101) or 184 or 187 or 189 or 191 or 193 or 195 or 197 or 247 or 249 or 256 or 268 or 281))
            return;
        var c = CurrentCharacter(a);
        if (c == null) return;
        switch (b)
        {
            case >= 27 and <= 101:
                // b 27..101 maps to record bytes 30..104.
                SetRecordByte(c, a, 30 + (b - 27), (byte)value);
                return;
            case 184:
                SetRecordByte(c, a, 255, (byte)(value > 178 ? value - 50 : value));
                return;
            case 187 or 189 or 191 or 193 or 195 or 197:
                SetRecordWord(c, a, 259 + (b - 187), value);
                return;
            case 247:
                SetRecordWord(c, a, 334, value);
                return;
            case 249:
                SetRecordByte(c, a, 336, (byte)value);
                return;
            case 256:
                if (value == 1)
                {
                    SetRecordByte(c, a, 422, 0);
                    SetRecordByte(c, a, 423, 1);
                }
                return;
            case 268:
                switch (value)
                {
                    case 0: SetRecordByte(c, a, 424, 0); SetRecordByte(c, a, 425, 0); return;
                    case 128: SetRecordByte(c, a, 424, 0); SetRecordByte(c, a, 425, 1); return;
                    case 129: SetRecordByte(c, a, 424, 1); SetRecordByte(c, a, 425, 1); return;
                }
                return;
            case 281:
                SetRecordByte(c, a, 437, (byte)value);
                return;
        }
    }

    /// <summary>
    /// Reads a character-view address through the current character's
    /// record (CotAB layout).
    /// </summary>
    private bool TryRedirectReadCotab(ushort a, out ushort v)
    {
        v = 0;
        int b = a - _view.Start;
        switch (b)
        {
            case 786: v = Disk; return true;
            case 830: return false;
            case 689 or 692:
                {
                    var p = Party;
                    if (p == null) { CurrentCharacter(a); return false; }
                    v = (byte)(p.Current != null ? p.CurrentIndex : p.Members.Count);
                    return true;
                }
            case 269:
                v = UndefinedRead($"read of ${a:X4}: the reader has a case for it but sets no value (stack residue)");
                return true;
        }
        if (b is not (21 or 24 or 114 or 115 or 155 or 160 or (>= 165 and <= 172)
            or 184 or 187 or 189 or 191 or 193 or 195 or 201 or 214 or 216 or 228
            or 247 or 249 or 256 or 268 or 283 or 719))
            return false;
        var c = CurrentCharacter(a);
        if (c == null) return false;
        switch (b)
        {
            case 256:
                v = (ushort)(c[406] != 0 ? 1 : 128);
                // MemberMissing is one-shot here: the read returns 0 and clears the flag. Under
                // SotSB the flag is not cleared by the read.
                if (MemberMissing) v = 0;
                MemberMissing = false;
                return true;
            case 719:
                v = CotabAgeTable(a, c);
                return true;
        }
        v = b switch
        {
            21 => c[19],
            24 => c[25],
            114 => (ushort)(sbyte)c[116],
            115 => (ushort)(sbyte)c[117],
            155 => c[224],
            160 => (ushort)(sbyte)c[229],
            >= 165 and <= 172 => c[234 + (b - 165)],
            184 => c[247],
            187 or 189 or 191 or 193 or 195 => c.Word(251 + (b - 187)),
            201 => (ushort)(CotabSecondClassActive(c) * (sbyte)c[278] + (sbyte)c[270]),
            214 => (ushort)(sbyte)c[281],
            216 => (ushort)(sbyte)c[283],
            228 => (ushort)(c[402] & 1),
            247 => c.Word(316),
            249 => c[318],
            268 => (ushort)(c[407] == 0 && c[408] != 0 ? 128 : c[407] == 1 ? 129 : 0),
            _ => c[421],
        };
        return true;
    }

    private ushort CotabAgeTable(ushort a, EclCharacter c)
    {
        int? age = c[27] switch { 3 => 0, 4 => 5, 5 => 10, 6 => 15, 7 => 20, >= 8 and <= 12 => 25, 13 => 30, 14 => 35, 15 => 40, 16 => 50, 17 => 55, >= 18 and <= 25 => 60, _ => null };
        if (age is { } years) return (ushort)years;
        return UndefinedRead($"read of ${a:X4} for record 0x1B = {c[27]}: the table sets no value (stack residue)");
    }

    /// <summary>1 when the character's second class is active (CotAB layout), else 0.</summary>
    public static int CotabSecondClassActive(EclCharacter c)
    {
        int level = 0;
        // Same scan over 265..271. If all seven are zero, byte 272 is used.
        if (c[116] == 7)
        {
            int i = 0;
            while (i < 7 && c[265 + i] == 0) i++;
            level = (sbyte)c[265 + i];
        }
        return level > (sbyte)c[230] ? 1 : 0;
    }

    /// <summary>The side effects of a character-view write (CotAB layout).</summary>
    private void WriteSideEffectsCotab(ushort a, ushort value)
    {
        int b = a - _view.Start;
        switch (b)
        {
            case 0:
                if (value == 0) Ds84D3 = true;
                return;
            case 786:
                PreviousDisk = Disk;
                Disk = (byte)value;
                return;
            case 802 or 804 or 806:
                if (value > 128) WallSetRequested?.Invoke(1 + (b - 802) / 2, value & 127);
                return;
        }
        if (b is not ((>= 32 and <= 112) or 184 or 187 or 189 or 191 or 193 or 195 or 247 or 249 or 256 or 268))
            return;
        if (b == 256 && value == 0) Ds84D2 = true;
        var c = CurrentCharacter(a);
        if (c == null) return;
        switch (b)
        {
            case >= 32 and <= 112:
                // b 32..112 maps to record bytes 31..111 (b - 1), unlike SotSB's b + 3.
                SetRecordByte(c, a, 30 + (b - 31), (byte)value);
                return;
            case 184:
                SetRecordByte(c, a, 247, (byte)(value > 178 ? value - 50 : value));
                return;
            case 187 or 189 or 191 or 193 or 195:
                SetRecordWord(c, a, 251 + (b - 187), value);
                return;
            case 247:
                SetRecordWord(c, a, 316, value);
                return;
            case 249:
                SetRecordByte(c, a, 318, (byte)value);
                return;
            case 256:
                if (value >= 128)
                {
                    SetRecordByte(c, a, 406, 0);
                    if (value == 135) SetRecordByte(c, a, 405, 7);
                }
                return;
            case 268:
                switch (value)
                {
                    case 0: SetRecordByte(c, a, 407, 0); SetRecordByte(c, a, 408, 0); return;
                    case 128: SetRecordByte(c, a, 407, 0); SetRecordByte(c, a, 408, 1); return;
                    case 129: SetRecordByte(c, a, 407, 1); SetRecordByte(c, a, 408, 1); return;
                }
                return;
        }
    }

    /// <summary>
    /// Reads a NUL-terminated text, one character per cell; the character
    /// view reads the current character's name.
    /// </summary>
    public string ReadText(ushort a)
    {
        ushort view = Profile.Cells.CharacterView;
        // The name redirect applies only to the view's first address. With no current member, the
        // cells are read instead.
        if (a == view)
        {
            var current = Party?.Current;
            if (current != null) return current.Name;
            CurrentCharacter(a);
        }
        var sb = new StringBuilder();
        for (int i = 0; i < Policy.MaxMemoryTextLength; i++)
        {
            var at = (ushort)(a + i);
            int ch;
            if (Cell(at) is { } cell)
            {
                ch = cell & 0xFF;
                // Under the late text rules a cell such as 0x0100 appends a NUL and the loop
                // continues; only an actual 0 cell ends the text.
                if (LateText && cell != 0 && ch == 0) { sb.Append('\0'); continue; }
            }
            else
            {
                Diag($"[?] text read from special address ${at:X4}");
                // The text read goes through Read, so a special address may give the
                // undefined-read value and its diagnostic.
                ch = Read(at) & 0xFF;
            }
            if (ch == 0) return sb.ToString();
            sb.Append((char)ch);
        }
        Diag($"[?] text at ${a:X4} has no terminator within {Policy.MaxMemoryTextLength} cells");
        return sb.ToString();
    }

    /// <summary>
    /// Stores a text one character per cell with a 0 terminator; the
    /// character view stores the current character's name.
    /// </summary>
    public void WriteText(ushort a, string text)
    {
        if (a == Profile.Cells.CharacterView)
        {
            var c = CurrentCharacter(a);
            if (c != null)
            {
                c.Name = text;
                // No cells are written. Written reports old 0 and the name length capped at 15.
                Written?.Invoke(new(a, "char", 0, (ushort)Math.Min(text.Length, 15)));
            }
            return;
        }
        // Only the first address is checked. Characters that fall past the end of the cell areas
        // are dropped by StoreCell with no diagnostic.
        if (!Cell(a).HasValue)
        {
            Diag($"text store to special address ${a:X4}: nothing written");
            return;
        }
        // Under the late text rules an empty text takes the loop path, which stores the same
        // single 0 with no diagnostic.
        if (text.Length == 0 && !LateText)
        {
            Diag($"[?] empty text stored at ${a:X4}: a+1..a+255 would get leftover bytes; only the 0 is stored");
            StoreCell(a, 0);
            return;
        }
        for (int i = 0; i < text.Length; i++)
            StoreCell((ushort)(a + i), (byte)text[i]);
        StoreCell((ushort)(a + text.Length), 0);
    }

    /// <summary>
    /// Clears the script area and loads a script block into it, skipping the
    /// profile's prefix and truncating to the area's size.
    /// </summary>
    public void LoadScriptBlock(ReadOnlySpan<byte> block)
    {
        // The area is cleared first, so a shorter block leaves zeros after its body.
        Array.Clear(_script);
        int prefix = Profile.ScriptPrefix;
        // A block no longer than the prefix loads nothing, and the area stays cleared.
        ReadOnlySpan<byte> body = block.Length <= prefix ? default : block[prefix..];
        if (body.Length > _script.Length)
        {
            // The reported length includes the prefix.
            Diag($"script block of {block.Length} bytes truncated to the {Profile.ScriptAreaSize}-byte area");
            body = body[.._script.Length];
        }
        body.CopyTo(_script);
    }

    private void Diag(string message) => Diagnostic?.Invoke(message);

    /// <summary>
    /// The special addresses that reads answer without a cell.
    /// </summary>
    public static readonly ushort[] SpecialReads =
        [177, 251, 252, 829, 49227, 49228, 49229, 49230, 49231];

    /// <summary>
    /// The special addresses whose writes are stored, either in Position or in SpecialWriteValues.
    /// </summary>
    public static readonly ushort[] SpecialWrites =
        [990, 184, 185, 49227, 49228, 49229, 49241, 49247];

    /// <summary>
    /// Special addresses whose writes are accepted and ignored.
    /// </summary>
    public static readonly ushort[] SpecialNoOpWrites = [251, 252, 177, 53282];

    internal static bool InRegion(GoldBox.Core.Ecl.Profiles.EclMemoryRegion r, ushort a) => a >= r.Start && a <= r.End;
}
