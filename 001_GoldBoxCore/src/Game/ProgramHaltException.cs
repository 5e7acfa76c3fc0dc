namespace GoldBox.Core.Game;

/// <summary>A halt of the simulated program, with its run-time error code.</summary>
public sealed class ProgramHaltException : Exception
{
    public ProgramHaltException(int code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// The run-time error code, such as 200 from Share.
    /// </summary>
    public int Code { get; }
}
