using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GoldBox.Data.Por.Dosbox;

#region Scenario records


/// <summary>Verb: set a file's content into the VM files before the run (a prepared save).</summary>
public sealed record LoadSaveAction(string SaveFile) : CaptureAction;

/// <summary>Verb: invoke a VM interrupt vector and run to its return - the scenario's entry
/// point, on state set up by the preceding actions.</summary>
public sealed record RunVectorAction(int Vector) : CaptureAction;

/// <summary>Verb: move the party one step with the original's facing rotation logic.</summary>
public sealed record StepAction(string? PositionFrom = null, byte[]? To = null) : CaptureAction;

/// <summary>Verb: forward a scancode through the VM keyboard (movement, confirm, cancel) -
/// the scancode parameters arrive with the remaining probes.</summary>
public sealed record ForwardKeyAction : CaptureAction;

/// <summary>Verb: process one keystroke through the VM game's own movement reactions (the
/// combat check, monster encounter, step) - routing a scancode through the VM dispatcher
/// additionally needs the event queue populated; the scancode face follows with titles.</summary>
public sealed record MoveAction(string? PositionFrom = null) : CaptureAction;

/// <summary>Declares the tick budget for the next transition: up to <paramref name="Max"/>
/// may run, at least <paramref name="Min"/> must. The stop at <c>Max</c> supplies what the VM
/// does not model - the next input.</summary>
public sealed record HostDrawsAction(int Min, int Max, string Why) : CaptureAction;

/// <summary>Queues answers for choice prompts, in order.</summary>
public sealed record AnswersAction(params ushort[] Choices) : CaptureAction;

/// <summary>
/// An ordered capture scenario: what to feed the VM, how far to let it run, and what the
/// host must supply.
/// </summary>
public sealed record CaptureScenario(
    string Name,
    string Input,
    bool StartFromBefore,
    IReadOnlyList<CaptureAction> Actions,
    CaptureParty Party,
    IReadOnlyList<String> TraceFiles,
    IReadOnlyList<(ushort Low, ushort High, string Why)> HostCells,
    bool AllHost = false,
    string? BeforeFrom = null)
{
    /// <summary>True when the scenario has at least one trace file to compare against.</summary>
    public bool IsTrace => TraceFiles.Count > 0;
}


#endregion Scenario records

/// <summary>Output of running one scenario.</summary>
public sealed class CaptureReport
{
    /// <summary>Scenario name.</summary>
    public required String Name
    {
        // The name is fixed once the report is created. Every other outcome field stays settable
        // while the run proceeds.
        get; init;
    }

    /// <summary>Pass or fail.</summary>
    public CaptureOutcome Outcome
    {
        get; set;
    }

    /// <summary>Instructions the VM walked (bounded).</summary>
    public Int32 VmSteps
    {
        get; set;
    }

    /// <summary>Why the run stopped.</summary>
    public String StopReason
    {
        // An empty default lets a report be formatted before any stop has been recorded.
        get; set;
    } = "";

    /// <summary>First field that differs against the oracle, or null.</summary>
    public String? FirstDivergence
    {
        get; set;
    }

    /// <summary>Every differing named cell (the first is <see cref="FirstDivergence"/>).</summary>
    public List<String> Divergences { get; } = [];

    /// <summary>Cells the host supplied where the trace expected the VM to have drawn.</summary>
    public List<String> HostOwned { get; } = [];

    /// <summary>Host draws paid to reach the stop, or null.</summary>
    public Int32? HostDraws
    {
        get; set;
    }

    /// <summary>VM trace entries matched (trace scenarios only).</summary>
    public Int32 TraceMatched
    {
        get; set;
    }

    /// <summary>VM trace entries compared.</summary>
    public Int32 TraceTotal
    {
        get; set;
    }

    /// <summary>Notes to print below the report line.</summary>
    public List<String> Notes { get; } = [];

    /// <summary>Each random-seed roll the VM made, so a divergence is read against the draw
    /// sequence it produced.</summary>
    public List<String> Rolls { get; } = [];

    /// <summary>Returns the canonical textual form.</summary>
    public override String ToString()
    {
        StringBuilder sb = new();
        // The invariant culture keeps numbers in the same form on any machine, so reports from
        // different hosts can be compared as text.
        sb.Append(CultureInfo.InvariantCulture, $"{Name}: {Outcome}");
        sb.Append(CultureInfo.InvariantCulture, $" ({VmSteps} VM steps, ended {StopReason}");
        // Only trace scenarios set TraceTotal, so for other scenarios the trace count is left out
        // rather than shown as 0/0.
        if ( TraceTotal > 0 )
        {
            sb.Append(CultureInfo.InvariantCulture, $", trace {TraceMatched}/{TraceTotal}");
        }

        // Null means no host draws were paid and the field is left out. Zero is still printed.
        if ( HostDraws is { } draws )
        {
            sb.Append(CultureInfo.InvariantCulture, $", host draws {draws}");
        }

        // This closes the parenthesis opened with the step count, so the summary always fills
        // exactly one line before any detail lines.
        _ = sb.Append(')').AppendLine();
        if ( FirstDivergence != null )
        {
            _ = sb.Append("  first divergence: ").AppendLine(FirstDivergence);
        }

        // The first entry of Divergences is the one already printed as FirstDivergence, so it is
        // skipped only when FirstDivergence is set; when it is null, every entry is printed. Skip
        // on an empty list yields nothing.
        foreach ( String extra in Divergences.Skip(FirstDivergence == null ? 0 : 1) )
        {
            _ = sb.Append("  differs: ").AppendLine(extra);
        }

        if ( Rolls.Count > 0 )
        {
            // The rolls stay in the order recorded, so a divergence can be read against the draw
            // sequence.
            _ = sb.Append("  rolls: ").AppendLine(String.Join(", ", Rolls));
        }

        foreach ( String owned in HostOwned )
        {
            _ = sb.Append("  host-owned: ").AppendLine(owned);
        }

        foreach ( String note in Notes )
        {
            _ = sb.Append("  note: ").AppendLine(note);
        }

        return sb.ToString();
    }
}
