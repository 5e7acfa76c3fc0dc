using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;

namespace GoldBox.Core.Qol;

/// <summary>
/// The view side's hook into the record: a subscriber that records one
/// sighting each time the area loop redraws or draws its view, and each
/// time the script switch redraws. It never changes the game's state.
/// </summary>
public sealed class AutomapTracker
{
    private AreaLoop? _loop;

    private EclVm? _vm;

    public AutomapTracker(AutomapState state, System.Func<bool> enabled)
    {
        State = state;
        Enabled = enabled;
    }

    public AutomapState State { get; }

    /// <summary>
    /// The attached session, so the host's hooks reach the live loop through
    /// the one attachment instead of keeping second references to it.
    /// </summary>
    public AreaLoop? Loop => _loop;

    private System.Func<bool> Enabled { get; }

    public void Attach(AreaLoop loop)
    {
        // Re-attaching the same loop must not subscribe twice, or every draw would record twice.
        if (loop == _loop) return;
        // The old session's events are dropped first so they stop feeding this record.
        Detach();
        _loop = loop;
        // The VM is kept separately so Detach unsubscribes from the same VM it subscribed to.
        _vm = loop.Vm;
        loop.Redrawn += RecordNow;
        loop.ViewDrawn += RecordNow;
        _vm.ScriptSwitchRedrawn += RecordNow;
    }

    public void Detach()
    {
        if (_loop is not null)
        {
            _loop.Redrawn -= RecordNow;
            _loop.ViewDrawn -= RecordNow;
        }
        if (_vm is not null) _vm.ScriptSwitchRedrawn -= RecordNow;
        _loop = null;
        _vm = null;
    }

    /// <summary>
    /// One sighting: the party's square in its facing. Disabled, off 3-D, or
    /// with no map, nothing is seen.
    /// </summary>
    public void RecordNow()
    {
        // Enabled is asked on every sighting, so toggling it takes effect without re-attaching.
        if (!Enabled() || _loop is not { InView3D: true, Map: { } map } loop) return;
        var position = loop.Memory.Position;
        // Only a zero at that cell counts as allowed, and Record keeps a map's flag once it is
        // set.
        State.Record(map, position.X, position.Y, position.Facing, loop.Memory.Read(18939) == 0);
    }
}
