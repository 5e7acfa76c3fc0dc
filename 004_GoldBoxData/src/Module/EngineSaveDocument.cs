using System.Text.Json;
using System.Text.Json.Nodes;

namespace GoldBox.Data.Module;

/// <summary>
/// One party member of an engine save: its sidecar fields, its decoded record
/// bytes and the item and effect arrays it carries.
/// </summary>
public sealed record SavedCharacter
{
    /// <summary>
    /// The character's file stem (<c>save_&lt;hex&gt;</c> in its default naming
    /// scheme); the load order never uses it. <c>null</c> for a template preset.
    /// </summary>
    public string? Stem { get; init; }

    /// <summary>
    /// The sidecar JSON's <c>fields</c> object (FORMAT.md §2): group ⇒ member
    /// name ⇒ value. Always present for a parsed character — the sidecar record
    /// schedule is what produces the records.
    /// </summary>
    public JsonObject? Fields { get; init; }

    /// <summary>
    /// The decoded record bytes (FORMAT.md §2); always
    /// <see cref="PcRecord2.Size"/> long.
    /// </summary>
    public required byte[] Raw { get; init; }

    /// <summary>The carried-items array (FORMAT.md §3).</summary>
    public List<RecordDocument> Items { get; init; }

    /// <summary>The active-effects array (FORMAT.md §3).</summary>
    public List<RecordDocument> Effects { get; init; }

    /// <summary>
    /// Bytes in an array's block beyond the 8-byte stride multiple recording its
    /// length — zero for a clean file, non-zero only when the array was decoded
    /// from an odd-length block (a stray trailing byte, FORMAT.md §3). Set with
    /// the array it belongs to; <c>null</c> when that array is empty.
    /// </summary>
    public byte[]? ItemsTrailing { get; init; }

    /// <summary>See <see cref="ItemsTrailing"/>.</summary>
    public byte[]? EffectsTrailing { get; init; }
}

/// <summary>
/// The PoR persistence a time-driven save carries (FORMAT.md §5).
/// The released ecl_vm.dll V0.3.1 path only loads a save_60/save_61 body when
/// sub-5543 reports the same disk number; cross-disk resume onto other cloud
/// disks is a separate byte-compatible-mode retarget.
/// </summary>
public sealed record PorSaveLayout
{
    /// <summary>The slot the desktop's <c>00.a20</c> follower copy claims (FORMAT.md §5).</summary>
    public string Slot { get; init; }

    /// <summary>The desktop stash sub_A962 plants: sub-5543's live reset value, 1.</summary>
    public int Disk { get; init; }

    /// <summary>Fixed 3 — world/local map (FORMAT.md §5).</summary>
    public int LocationType { get; init; }

    /// <summary>
    /// World exploration state. Fixed 0 from PoR and CotAB Por writers; CotAB
    /// restore consumes the value to choose the world/local wall-set path.
    /// </summary>
    public int InterfaceState { get; init; }

    /// <summary>
    /// Sizes the group CRC's name scan (FORMAT.md §5). Equals the save's party
    /// size in every written save.
    /// </summary>
    public int PartySize { get; init; }

    /// <summary>
    /// The player's name slots (<c>00.a1e</c>, <c>00.a28</c>, <c>00.a32</c>), raw.
    /// A written cotab save is zero, not the launch defaults.
    /// </summary>
    public byte[] NameSlots { get; init; }
}

/// <summary>One <c>dat_00.t</c> wall-set slot in a CotAB save global file.</summary>
public sealed record CotabWallSetSlot
{
    /// <summary>The wall-set dataset id read as <c>code_812B8</c> uses it.</summary>
    public int Id { get; init; }

    /// <summary>1-based engine slot index loaded into <c>0x4571</c>.</summary>
    public int Slot { get; init; }
}

/// <summary>
/// The co-tab global file a time-driven save carries (FORMAT.md §5). CotAB's
/// <c>sub_5543</c> preserves the writer's nonzero disk; GoldBox's retargeted
/// loader installs the byte-compatible mirror during resume.
/// </summary>
public sealed record CotabSaveLayout
{
    /// <summary>
    /// The slot the desktop's source <c>00.fa9</c> copy ends in. It is wire
    /// content and feeds the group checksum; it varies between saves — it is a
    /// save index.
    /// </summary>
    public string Slot { get; init; }

    /// <summary>The stash sub_A962 plants, as PoR.</summary>
    public int Disk { get; init; }

    /// <summary>Previous mode: only 2 is a special combat sentinel.</summary>
    public int PreviousMode { get; init; }

    /// <summary>Mode to restore: 0 world, 1 local, 2 combat.</summary>
    public int Mode { get; init; }

    /// <summary>Ordered world/local wall-set ids; resume appends 44, 45, and 46.</summary>
    public required List<CotabWallSetSlot> WallSets { get; init; }

    /// <summary>As <see cref="PorSaveLayout.PartySize"/>.</summary>
    public int PartySize { get; init; }

    /// <summary>As <see cref="PorSaveLayout.NameSlots"/>.</summary>
    public byte[] NameSlots { get; init; }
}

/// <summary>
/// The typed, in-memory form of one engine save — Phase G's value and read half
/// of the round-trip gate (the loss-free writer is Milestone 2). Built by
/// <see cref="EngineSaveDocumentParser"/> from the on-disk <c>.bin</c>.
/// </summary>
/// <remarks>
/// <para>The document is fully typed and closed: every byte of the <c>.bin</c>
/// maps to a parsed field, so the layout's computed length equals the file
/// length. The one field the original tooling <c>info_loadbin.m</c> skipped —
/// <c>deltaScript</c>, the actively-running event's resume state — is a real
/// wire field, parsed rather than guessed; <c>editor/FORMAT.md</c>
/// is the authoritative field spec. Empty trailing arrays in the original tooling's model are <c>null</c>
/// here, matching its <c>JSONtoLoadBin_OptionalArray</c> convention: a null
/// <see cref="Por"/>/<see cref="Cotab"/> layout means "zero-filled, as
/// <c>save.m</c> freshly initialises", exactly as <see cref="SavedRegion.Cells"/>
/// left on disk zero means absent.</para>
///
/// <para>The party records keep their raw bytes on <see cref="SavedCharacter.Raw"/>
/// exactly so the document layer never re-derives them: the party roster is
/// GoldBox.Domain's <c>PcRecord2Fields</c>/<c>Crc16u</c>, deliberately not
/// duplicated here — sibling projects in the dependency order may not
/// cross-reference.</para>
/// </remarks>
public sealed record EngineSaveDocument
{
    /// <summary>
    /// The document version Milestone 1 reads and the Milestone 3 CLI writes
    /// (FORMAT.md §1: major 0 ⇒ nothing new implemented). A pure string pin —
    /// like the browser's <c>^0\.</c> guard — so two builds of this code
    /// classify a given document identically; bump deliberately, with the
    /// migration (§1, §6).
    /// </summary>
    public const string CurrentFormatVersion = "0.1";

    /// <summary>The document's format version (FORMAT.md §1).</summary>
    public required string FormatVersion { get; init; }

    /// <summary>The module the save belongs to.</summary>
    public required SaveModuleRef Module { get; init; }

    /// <summary>The script VM the save was written by.</summary>
    public required string Vm { get; init; }

    /// <summary>The saved memory regions.</summary>
    public required List<SavedRegion> Memory { get; init; }

    /// <summary>The party's saved position.</summary>
    public required SavedPosition Position { get; init; }

    /// <summary>The saved script state.</summary>
    public required SavedScript Script { get; init; }

    /// <summary>The party members.</summary>
    public List<SavedCharacter>? Party { get; init; }

    /// <summary>The saved game clock.</summary>
    public SaveClock? Clock { get; init; }

    /// <summary>The PoR persistence layout; <c>null</c> when absent.</summary>
    public PorSaveLayout? Por { get; init; }

    /// <summary>The co-tab persistence layout; <c>null</c> when absent.</summary>
    public CotabSaveLayout? Cotab { get; init; }

    /// <summary>Where the save came from.</summary>
    public SourceRef? Source { get; init; }

    /// <summary>Optional side-channel metadata, keyed by name.</summary>
    public SortedDictionary<string, JsonNode>? Qol { get; init; }
}
