namespace GoldBox.Core.Sound;

/// <summary>
/// The PC speaker: timer 2 of the 8253 (count through port 0x42, low byte then high byte, after a
/// control word on port 0x43) in square-wave mode, gated and passed to the speaker by the low two
/// bits of port 0x61, rendered to float samples.
/// </summary>
public sealed class PcSpeakerSynth
{
    /// <summary>The level of the square wave's two halves.</summary>
    private const float Amplitude = 0.25f;

    private readonly double _ticksPerSample;
    private int _divisor = 0x10000;
    private int _lowByte;
    private bool _highNext;
    private byte _port61;
    /// <summary>Timer ticks into the current cycle, 0 up to the divisor.</summary>
    private double _phase;

    public PcSpeakerSynth(int sampleRate) => _ticksPerSample = PcSoundDriverImage.PitHz / sampleRate;

    /// <summary>
    /// A control word on port 0x43: the next count byte is the low one.
    /// </summary>
    public void Control() => _highNext = false;

    public void Out(int port, byte value)
    {
        if (port == 0x42)
        {
            if (!_highNext) { _lowByte = value; _highNext = true; return; }
            _highNext = false;
            // A count of 0 is 65536. The new count keeps the running cycle's place.
            int count = _lowByte | value << 8;
            _divisor = count == 0 ? 0x10000 : count;
            _phase %= _divisor;
        }
        else if (port == 0x61)
        {
            // The gate rising restarts the timer's cycle.
            if ((value & 1) != 0 && (_port61 & 1) == 0) _phase = 0;
            _port61 = value;
        }
    }

    /// <summary>
    /// Adds <paramref name="count"/> samples into <paramref name="buffer"/>: the square wave,
    /// averaged over each sample, while both the gate (bit 0) and the speaker (bit 1) are on, and
    /// nothing otherwise.
    /// </summary>
    public void Render(Span<float> buffer, int count)
    {
        bool on = (_port61 & 3) == 3;
        for (int i = 0; i < count; i++)
        {
            double start = _phase, end = _phase + _ticksPerSample;
            if (on)
            {
                // The share of the sample's ticks spent in the high half gives its level.
                double high = (High(end) - High(start)) / _ticksPerSample;
                buffer[i] += (float)(Amplitude * (2 * high - 1));
            }
            _phase = end % _divisor;
        }
    }

    /// <summary>
    /// Ticks spent high from the start of a cycle up to <paramref name="t"/>: the first half of
    /// each cycle, the larger one for an odd count.
    /// </summary>
    private double High(double t)
    {
        int half = (_divisor + 1) / 2;
        double cycles = Math.Floor(t / _divisor);
        return cycles * half + Math.Min(t - cycles * _divisor, half);
    }
}
