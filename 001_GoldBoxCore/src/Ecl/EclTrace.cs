/*
 * Defines the records that describe executed ECL instructions and two sinks that receive them. A
 * producer fills an EclTraceStep with operands, reads, writes, host calls, diagnostics and flags,
 * then hands it to a sink's Step method; free-form events go through Event. JsonlTraceWriter turns
 * each call into one line of compact JSON on the given TextWriter. ListTraceSink keeps the same
 * calls in memory, so tests can inspect them directly.
 */
namespace GoldBox.Core.Ecl;

/// <summary>
/// Self-contained emission records for ECL bytecode execution. These deliberately contain
/// no back-references to the live VM, so they remain valid JSON/test fixtures independent
/// of the engine that produced them.
/// </summary>
public sealed record EclTraceOperand(
	byte Type,
	byte Lo,
	byte? Hi,
	string? Text
);

/// <summary>
/// One memory read as an address and value pair; the JSONL writer prints the address as four hex
/// digits and the value as a plain number.
/// </summary>
public readonly record struct EclTraceRead( ushort Address, ushort Value );

public sealed record EclTraceHostCall(
	string Name,
	IReadOnlyList<string> Args,
	string? Result
);

/// <summary>
/// One executed ECL instruction: its operands, memory reads and writes, host calls,
/// diagnostics, and the flag state before and after it.
/// </summary>
public sealed class EclTraceStep {
	public long Seq { get; set; }
	public int Script { get; set; }
	public int Disk { get; set; }
	public int Vector { get; set; }
	public ushort Pc { get; set; }
	public byte Op { get; set; }
	/// <summary>
	/// When this is null the "if" key is left out of the JSON line, so only steps that set it carry
	/// a branch result.
	/// </summary>
	public bool? IfTaken { get; set; }
	public int StackDepth { get; set; }
	public ushort NextPc { get; set; }
	public string? End { get; set; }
	public List<EclTraceOperand> Operands { get; } = [];
	public List<EclTraceRead> Reads { get; } = [];
	public List<EclMemoryWrite> Writes { get; } = [];
	public List<EclTraceHostCall> HostCalls { get; } = [];
	public List<string> Diagnostics { get; } = [];
	/// <summary>
	/// Both flag arrays need at least six entries, because FlagString reads indices 0 to 5 and
	/// would throw on a shorter array; any later entries are ignored.
	/// </summary>
	public bool[] FlagsIn { get; set; } = new bool[6];
	public bool[] Flags { get; set; } = new bool[6];
}

/// <summary>JSONL is the authoritative tool output. Numeric values remain numbers; addresses are uppercase hex.</summary>
public sealed class JsonlTraceWriter( TextWriter output ) : IEclTraceSink {
	/// <summary>
	/// Writes one JSON object to a memory stream with short keys, then emits it as a single line.
	/// For example, a Pc of 0x1A2 becomes "pc":"01A2".
	/// </summary>
	public void Step( EclTraceStep s ) {
		using var ms = new MemoryStream();
		// The writer sits in its own using block so that it is disposed, flushing its buffer,
		// before ms.ToArray reads the bytes.
		using (var w = new System.Text.Json.Utf8JsonWriter( ms, Options )) {
			w.WriteStartObject();
			w.WriteString( "k", "step" );
			w.WriteNumber( "seq", s.Seq );
			w.WriteNumber( "script", s.Script );
			w.WriteNumber( "disk", s.Disk );
			w.WriteNumber( "vec", s.Vector );
			w.WriteString( "pc", Hex( s.Pc ) );
			w.WriteString( "op", s.Op.ToString( "X2", System.Globalization.CultureInfo.InvariantCulture ) );
			w.WriteString( "mn", EclOpcodes.Name( s.Op ) );
			w.WriteStartArray( "ops" );
			foreach (var o in s.Operands) {
				w.WriteStartObject();
				w.WriteNumber( "t", o.Type );
				w.WriteNumber( "lo", o.Lo );
				// Only word operands carry Hi. The "w" key joins the two bytes low first, so lo
				// 0x34 with hi 0x12 gives "1234".
				if (o.Hi is { } h) {
					w.WriteNumber( "hi", h );
					w.WriteString( "w", Hex( (ushort)(o.Lo | (h << 8)) ) );
				}
				if (o.Text is not null) w.WriteString( "s", o.Text );
				w.WriteEndObject();
			}
			w.WriteEndArray();
			w.WriteStartArray( "rd" );
			foreach (var r in s.Reads) {
				w.WriteStartObject();
				w.WriteString( "a", Hex( r.Address ) );
				w.WriteNumber( "v", r.Value );
				w.WriteEndObject();
			}
			w.WriteEndArray();
			w.WriteStartArray( "wr" );
			foreach (var wr in s.Writes) {
				w.WriteStartObject();
				w.WriteString( "a", Hex( wr.Address ) );
				w.WriteString( "r", wr.Region );
				w.WriteNumber( "old", wr.Old );
				w.WriteNumber( "new", wr.New );
				w.WriteEndObject();
			}
			w.WriteEndArray();
			w.WriteStartArray( "host" );
			foreach (var h in s.HostCalls) {
				w.WriteStartObject();
				w.WriteString( "n", h.Name );
				w.WriteStartArray( "args" );
				foreach (var a in h.Args) w.WriteStringValue( a );
				w.WriteEndArray();
				if (h.Result is not null) w.WriteString( "ret", h.Result );
				w.WriteEndObject();
			}
			w.WriteEndArray();
			if (s.IfTaken is { } b) w.WriteBoolean( "if", b );
			w.WriteString( "fin", FlagString( s.FlagsIn ) );
			w.WriteString( "flags", FlagString( s.Flags ) );
			w.WriteNumber( "sp", s.StackDepth );
			w.WriteString( "next", Hex( s.NextPc ) );
			// Empty diagnostics and a null End are left out entirely, which keeps ordinary steps
			// short.
			if (s.Diagnostics.Count > 0) {
				w.WriteStartArray( "diag" );
				foreach (var d in s.Diagnostics) w.WriteStringValue( d );
				w.WriteEndArray();
			}
			if (s.End is not null) w.WriteString( "end", s.End );
			w.WriteEndObject();
		}
		output.WriteLine( System.Text.Encoding.UTF8.GetString( ms.ToArray() ) );
	}

	/// <summary>
	/// Writes "k" first, then each field as a string value in the dictionary's own order.
	/// </summary>
	public void Event( string kind, IReadOnlyDictionary<string, string> fields ) {
		using var ms = new MemoryStream();
		using (var w = new System.Text.Json.Utf8JsonWriter( ms, Options )) {
			w.WriteStartObject();
			w.WriteString( "k", kind );
			foreach (var (key,value) in fields ) w.WriteString( key, value );
			w.WriteEndObject();
		}
		output.WriteLine( System.Text.Encoding.UTF8.GetString( ms.ToArray() ) );
	}

	public static string Hex( ushort a ) => a.ToString( "X4", System.Globalization.CultureInfo.InvariantCulture );
	/// <summary>
	/// Turns each of the six flags into '1' or '0'; {true,false,false,false,false,true} becomes
	/// "100001".
	/// </summary>
	public static string FlagString( bool[] f ) {
		var chars = new char[6];
		for (int i = 0; i < 6; i++) chars[i] = f[i] ? '1' : '0';
		return new( chars );
	}
	/// <summary>
	/// Indented is false so that each record stays on one line, as JSONL needs. Relaxed escaping
	/// leaves non-ASCII and HTML-sensitive characters unescaped.
	/// </summary>
	static readonly System.Text.Json.JsonWriterOptions Options = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Indented = false };
}

/// <summary>
/// Stores the step objects it is given, not copies, so changing a step after Step is called also
/// changes what is stored here.
/// </summary>
public sealed class ListTraceSink : IEclTraceSink {
	public List<EclTraceStep> Steps { get; } = [];
	public List<(string Kind,IReadOnlyDictionary<string,string> Fields)> Events { get; } = [];
	public void Step( EclTraceStep step ) => Steps.Add( step );
	public void Event( string kind, IReadOnlyDictionary<string, string> fields ) => Events.Add( (kind, fields) );
}
