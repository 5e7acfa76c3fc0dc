namespace GoldBox.Core.Sound;

/// <summary>The I/O ports the PC sound driver writes: the timer, the speaker gate and the Tandy chip.</summary>
public interface ISoundPorts
{
    void Out(int port, byte value);
}
