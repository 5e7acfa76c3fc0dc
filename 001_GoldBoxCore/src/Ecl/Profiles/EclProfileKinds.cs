namespace GoldBox.Core.Ecl.Profiles;

/// <summary>How a profile's character view maps onto the current party member's record.</summary>
public enum EclCharacterView
{
    Por6B00Redirection,
    Sotsb7C00Redirection,
    Cotab7C00Redirection,
}

/// <summary>
/// Which set of command handlers a profile runs. The base span's handlers are the runnable
/// ones, so <see cref="None"/> (no other set) and <see cref="Por13"/> are one value.
/// </summary>
public enum EclHandlerSet
{
    Por13,
    /// <summary>No other handler set: the base span's own, a runnable module.</summary>
    None = Por13,
    Sotsb,
    Cotab,
}

/// <summary>How wide an operand's memory cell is.</summary>
public enum EclOperandWidthRule
{
    /// <summary>The width comes from the region holding the address.</summary>
    FromAddressRegion,
}

/// <summary>What a RETURN does when the gosub stack is empty.</summary>
public enum EclReturnOnEmptyStack
{
    /// <summary>The run ends and control falls back to the caller of the vector.</summary>
    FallsThrough,
    /// <summary>The RETURN acts as an EXIT.</summary>
    Exits,
}

/// <summary>What a read of an address with no storage gives.</summary>
public enum EclUnmappedRead
{
    /// <summary>Whatever the stack held: the policy's undefined value, or a COMPARE's residue.</summary>
    StackResidue,
}
