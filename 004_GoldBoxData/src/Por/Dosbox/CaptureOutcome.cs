namespace GoldBox.Data.Por.Dosbox;

/// <summary>
/// Compare only ever sets Match or Diverged.
/// </summary>
public enum CaptureOutcome
{
    Match = 0,
    Diverged = 1,
    NoVmSteps = 2,
    /// <summary>Nothing was compared because the VM took no step.</summary>
    Skip = NoVmSteps,
}

/// <summary>
/// SaveA is zero, so a default party selects SaveA.
/// </summary>
public enum CaptureParty
{
    SaveA = 0,
    SaveB = 1,
    /// <summary>The party of save A.</summary>
    PartyA = SaveA,
}
