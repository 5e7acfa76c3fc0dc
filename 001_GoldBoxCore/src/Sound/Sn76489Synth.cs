namespace GoldBox.Core.Sound;

/// <summary>
/// The Tandy sound chip, written through port 0xC0: three square-wave tone voices with 10-bit
/// periods, a noise voice, and a 4-bit attenuation for each (2 dB a step, 15 off), rendered to
/// float samples. The two chips differ only in the noise shift register (see
/// <see cref="TandyChip"/>).
/// </summary>
public sealed class Sn76489Synth
{
    /// <summary>The chip's clock; its counters step at a sixteenth of it.</summary>
    public const double ClockHz = 3_579_545.0;

    /// <summary>The loudest level of one voice, so four voices stay within ±1.</summary>
    private const float Amplitude = 0.25f;

    private readonly double _ticksPerSample;
    private readonly int _noiseTop, _tapA, _tapB;
    private readonly int[] _period = { 0x400, 0x400, 0x400 };
    private readonly int[] _attenuation = { 15, 15, 15, 15 };
    private readonly int[] _count = new int[4];
    private readonly bool[] _high = new bool[4];
    private int _noise;
    private int _shift;
    private int _latch;
    private double _debt;

    public Sn76489Synth(int sampleRate, TandyChip chip)
    {
        _ticksPerSample = ClockHz / 16 / sampleRate;
        // The TI part shifts 15 bits with feedback from bits 0 and 1; the NCR part 16 bits with
        // feedback from bits 1 and 5.
        (_noiseTop, _tapA, _tapB) = chip == TandyChip.Sn76489 ? (14, 0, 1) : (15, 1, 5);
        _shift = 1 << _noiseTop;
    }

    /// <summary>
    /// One byte to the chip: with bit 7 set it latches a register (voice in bits 5 and 6,
    /// attenuation in bit 4) and writes its low four bits; with bit 7 clear it writes a tone
    /// register's high six bits, or the whole of the latched attenuation or noise register.
    /// </summary>
    public void Out(byte value)
    {
        if ((value & 0x80) != 0)
        {
            _latch = (value >> 4) & 7;
            Write(value & 0x0F, false);
        }
        else Write(value & 0x3F, true);
    }

    private void Write(int data, bool high)
    {
        int voice = _latch >> 1;
        if ((_latch & 1) != 0) { _attenuation[voice] = data & 0x0F; return; }
        if (voice == 3)
        {
            // Writing the noise control restarts the shift register.
            _noise = data & 7;
            _shift = 1 << _noiseTop;
            return;
        }
        _period[voice] = high ? (_period[voice] & 0x0F) | data << 4 : (_period[voice] & 0x3F0) | data;
    }

    /// <summary>
    /// Adds <paramref name="count"/> samples into <paramref name="buffer"/>, each the average of
    /// the chip's counter steps that fall in it.
    /// </summary>
    public void Render(Span<float> buffer, int count)
    {
        for (int i = 0; i < count; i++)
        {
            _debt += _ticksPerSample;
            int steps = 0;
            float sum = 0;
            for (; _debt >= 1; _debt--, steps++)
            {
                Step();
                for (int v = 0; v < 4; v++)
                    if (_attenuation[v] != 15)
                        sum += (_high[v] ? 1 : -1) * Level(_attenuation[v]);
            }
            if (steps > 0) buffer[i] += sum / steps;
        }
    }

    /// <summary>One step of the counters at a sixteenth of the clock.</summary>
    private void Step()
    {
        for (int v = 0; v < 3; v++)
        {
            if (--_count[v] > 0) continue;
            // A period of 0 counts as 1024; each reload flips the output, so a period of n gives a
            // tone of clock / (32 n).
            _count[v] = _period[v] == 0 ? 0x400 : _period[v];
            _high[v] = !_high[v];
        }
        if (--_count[3] > 0) return;
        // Rates 0 to 2 shift every 32, 64 or 128 steps; rate 3 follows voice 2 at half its rate.
        int rate = _noise & 3;
        _count[3] = rate == 3 ? 2 * (_period[2] == 0 ? 0x400 : _period[2]) : 32 << rate;
        // Bit 2 chooses white noise (two taps) over periodic noise (the low bit fed back).
        int bit = (_noise & 4) != 0 ? ((_shift >> _tapA) ^ (_shift >> _tapB)) & 1 : _shift & 1;
        _shift = (_shift >> 1) | bit << _noiseTop;
        _high[3] = (_shift & 1) != 0;
    }

    private static float Level(int attenuation) => Amplitude * MathF.Pow(10, -attenuation * 2 / 20f);
}
