/*
 * Result of PartyPosition.StepForward: the outcome, the barrier faced, and whether the step
 * crossed the map edge.
 */
using GoldBox.Core.Doors;

namespace GoldBox.Core.Explore;

public readonly record struct StepResult(StepOutcome Outcome, DoorBarrier Barrier, bool LeftMap);
