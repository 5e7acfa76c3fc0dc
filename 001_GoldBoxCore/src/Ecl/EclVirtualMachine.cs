/*
 * Declares the VM run result record and its fault exception.
 */
namespace GoldBox.Core.Ecl;

public sealed record EclRunResult(EclStopReason Reason, int Steps, string? Message = null);

public sealed class EclVmFault : Exception
{
    public EclVmFault(string message) : base(message) { }
}
