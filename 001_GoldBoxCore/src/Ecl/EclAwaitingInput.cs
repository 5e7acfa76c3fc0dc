namespace GoldBox.Core.Ecl;

/// <summary>
/// Thrown when a request reaches a host that has no queued answer for it and must not pick one.
/// </summary>
public sealed class EclAwaitingInput(string request) : Exception("awaiting input: " + request);
