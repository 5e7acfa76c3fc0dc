using System.Collections.Generic;
using GoldBox.Data.Por.Dosbox;

namespace GoldBox.Data.Cotab.Dosbox;

/// <summary>One-step COTAB movement action, expressed as the new COTAB player cell and facing,
/// optionally marking that the step leaves the map.</summary>
public sealed record CotabStepAction(byte X, byte Y, byte Facing, bool LeavesMap = false)
    : CaptureAction;

/// <summary>One-step COTAB turn action, expressed as the facing value after the turn.</summary>
public sealed record CotabTurnAction(byte Facing) : CaptureAction;

/// <summary>A registered COTAB trace scenario: input and save, the actions to apply, the trace files
/// to compare, an optional expected match and an optional reason.</summary>
public sealed record CotabTraceScenario(
    string Name,
    string Input,
    string Save,
    IReadOnlyList<CaptureAction> Actions,
    IReadOnlyList<string> TraceFiles,
    int? ExpectedMatch = null,
    string? Why = null);
