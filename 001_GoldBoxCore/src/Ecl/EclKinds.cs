namespace GoldBox.Core.Ecl;

/// <summary>
/// Why a run of the VM ended. The capture replays name some stops in their own words; those
/// names are the same values, so a replay reads exactly what the VM reports.
/// </summary>
public enum EclStopReason
{
    /// <summary>EXIT (or a stop flag set by another command) ended the run.</summary>
    Exit,
    /// <summary>The run ended after a NEWECL queued another script.</summary>
    NewScript,
    /// <summary>The host asked the VM to stop from outside.</summary>
    ExternalStop,
    /// <summary>The step budget ran out.</summary>
    Budget,
    /// <summary>The script could not go on: a bad opcode, operand or address.</summary>
    Fault,
    /// <summary>A host request had no answer yet.</summary>
    AwaitingInput,
    /// <summary>A RETURN with an empty gosub stack handed control back to the caller.</summary>
    RanReturn,

    /// <summary>The replays' name for <see cref="AwaitingInput"/>.</summary>
    AskedForHostInput = AwaitingInput,
    /// <summary>The replays' name for <see cref="Exit"/>: no script runs any longer.</summary>
    NoScript = Exit,
    /// <summary>The replays' name for <see cref="Exit"/>.</summary>
    Halted = Exit,
    /// <summary>The replays' name for <see cref="RanReturn"/>.</summary>
    Returned = RanReturn,
}

/// <summary>What the VM does with an opcode its profile's table does not handle.</summary>
public enum UnhandledOpcodeMode
{
    /// <summary>The run stops with a fault.</summary>
    Fault,
    /// <summary>A diagnostic is noted and the opcode byte alone is stepped over.</summary>
    Skip,
}

/// <summary>What follows an opcode's fixed operands.</summary>
public enum EclVariadic
{
    /// <summary>Nothing.</summary>
    None,
    /// <summary>A vertical menu's choices.</summary>
    Menu,
    /// <summary>A horizontal menu's choices.</summary>
    HMenu,
    /// <summary>An ON GOTO / ON GOSUB's targets.</summary>
    On,
}

/// <summary>Where a command's effect comes from.</summary>
public enum EclEffectSource
{
    /// <summary>The game program's own handler.</summary>
    Program,
    /// <summary>The second source the tables name (most encounter and party commands).</summary>
    Lee,
}

/// <summary>The parts of the view a memory write asks to redraw.</summary>
[Flags]
public enum ViewRedraw
{
    None = 0,
    Sky = 1,
    Position = 2,
    Backdrop = 4,
}

/// <summary>
/// ECL operand type bytes, as <see cref="EclOperand.Type"/> holds them.
/// </summary>
public static class EclOperandType
{
    /// <summary>An immediate byte.</summary>
    public const byte Immediate = 0;
    /// <summary>A word read from memory at the operand's address.</summary>
    public const byte Variable = 1;
    /// <summary>An immediate word.</summary>
    public const byte IndirectImmediate = 2;
    /// <summary>A word read from memory at the operand's address (kept apart from type 1).</summary>
    public const byte IndirectVariable = 3;
    /// <summary>A packed text inside the instruction.</summary>
    public const byte InlineText = 0x80;
    /// <summary>A text read from memory at the operand's address.</summary>
    public const byte IndirectString = 0x81;
}

/// <summary>The script source the VM loads its blocks from.</summary>
public interface IEclScriptSource
{
    /// <summary>The script block on a disk, or null when there is none.</summary>
    byte[]? LoadBlock(int disk, int script);
}

/// <summary>Receives the VM's trace: one record per step and its named events.</summary>
public interface IEclTraceSink
{
    void Step(EclTraceStep step);

    void Event(string kind, IReadOnlyDictionary<string, string> fields);
}

/// <summary>Effect ids the rules test by name.</summary>
public static class EclEffect
{
    /// <summary>
    /// The mark that lets a character read and scribe every scroll. It is a mark only, so its
    /// handler is one of the empty ones (<c>EffectHandlers.EmptyHandlers</c>); which of them was
    /// not worked out from the code: [?] 60.
    /// </summary>
    public const byte ClericScribing = 60;
}
