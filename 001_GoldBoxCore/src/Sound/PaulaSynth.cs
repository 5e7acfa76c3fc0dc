namespace GoldBox.Core.Sound;

/// <summary>
/// The four sample voices, played at the PAL clock and resampled to the host's rate.
/// </summary>
public sealed class PaulaSynth : IPaulaRegisters
{
    /// <summary>
    /// A period counts clock ticks per sample byte: period 428 at 44,100 Hz advances about 0.188
    /// bytes per output sample.
    /// </summary>
    public const double PalClock = 3.546895e+06;

    public bool Filter { get; set; } = true; // the output filters, on by default

    private readonly Func<int, sbyte> _memory;
    private readonly double _sampleRate;
    private readonly Channel[] _ch = [new(), new(), new(), new()];

    private float[] _l = [];
    private float[] _r = [];

    private readonly OutputStage _left, _right;

    public PaulaSynth(Func<int, sbyte> memory, int sampleRate)
    {
        _memory = memory;
        _sampleRate = sampleRate;
        _left = new OutputStage(sampleRate);
        _right = new OutputStage(sampleRate);
    }

    /// <summary>
    /// The voices to leave out, one bit each.
    /// </summary>
    public int Mute { get; set; }

    public void Word(int register, int value)
    {
        if (register == AmigaSfx.Dma)
        {
            bool on = (value & 0x8000) != 0; // bit 15: the named voices on, else off
            for (int v = 0; v < 4; v++)
            {
                if ((value & (1 << v)) == 0)
                {
                    continue;
                }

                Channel ch = _ch[v];
                // Only a voice going from off to on latches Lc and Len; an on-write to a running
                // voice changes nothing.
                if (on && !ch.On)
                {
                    ch.On = true;
                    Load(ch);
                    ch.Phase = 0;
                    ch.Sample = _memory(ch.Ptr);
                }
                else if (!on)
                {
                    ch.On = false;
                }
            }

            return;
        }

        int v2 = (register - AmigaSfx.Ch) >> 4; // each channel is 16 bytes of registers
        // The unsigned compare also rejects registers below AmigaSfx.Ch.
        if ((uint)v2 >= 4)
        {
            return;
        }

        Channel ch2 = _ch[v2];
        switch ((register - AmigaSfx.Ch) & 15)
        {
            case AmigaSfx.Len & 15: ch2.Len = value & 0xFFFF; break; // in words
            case AmigaSfx.Per & 15: ch2.Per = value & 0xFFFF; break;
            case AmigaSfx.Vol & 15: ch2.Vol = Math.Min(value & 0x7F, 64); break; // 0 - 64
        }
    }

    public void Long(int register, int address)
    {
        int vv = (register - AmigaSfx.Ch) >> 4;
        if ((uint)vv < 4 && ((register - AmigaSfx.Ch) & 15) == AmigaSfx.Ptr)
        {
            // Lc is latched only by Load, so a pointer written while a voice plays takes effect
            // when its sample next ends.
            _ch[vv].Lc = address;
        }
    }

    /// <summary>
    /// Latches the pointer and the length; a length of 0 plays 65,536 words.
    /// </summary>
    private static void Load(Channel ch)
    {
        ch.Ptr = ch.Lc;
        ch.Bytes = ch.Len == 0 ? 131072 : ch.Len * 2;
    }

    /// <summary>
    /// Adds the four voices into both sides, 0 and 3 to <paramref name="left"/> and 1 and 2 to
    /// <paramref name="right"/>, each side filtered on its own.
    /// </summary>
    public void Render(Span<float> left, Span<float> right)
    {
        if (left.Length != right.Length)
        {
            throw new ArgumentException("the two sides differ in length");
        }

        int count = left.Length;
        // The scratch buffers only grow, and the filters keep their state between calls.
        if (_l.Length < count)
        {
            _l = new float[count];
            _r = new float[count];
        }

        Span<float> l = _l.AsSpan(0, count), r = _r.AsSpan(0, count);
        l.Clear();
        r.Clear();

        for (int v = 0; v < 4; v++)
        {
            if ((Mute & (1 << v)) == 0)
            {
                RenderChannel(_ch[v], v is 0 or 3 ? l : r);
            }
        }

        if (Filter)
        {
            _left.Run(l);
            _right.Run(r);
        }
        for (int i = 0; i < count; i++)
        {
            // Adds to the caller's buffers, so the caller either clears them or mixes into them.
            left[i] += l[i];
            right[i] += r[i];
        }
    }

    /// <summary>
    /// One voice into <paramref name="side"/>; a stopped voice holds its last sample.
    /// </summary>
    private void RenderChannel(Channel ch, Span<float> side)
    {
        // Volume 64 with sample −128 gives −0.5, so two voices on one side reach ±1.
        float v = ch.Vol / 64f / 128f / 2f; // full volume and a full sample come to half the range

        if (!ch.On || ch.Per == 0) // stopped: the last sample stays on the line
        {
            float s = ch.Sample * v;

            if (s != 0)
            {
                for (int i = 0; i < side.Length; i++)
                {
                    side[i] += s;
                }
            }

            return;
        }

        double step = PalClock / ch.Per / _sampleRate;

        for (int i = 0; i < side.Length; i++)
        {
            side[i] += ch.Sample * v;

            // Several source bytes can pass within one output sample; only the last is heard, with
            // no interpolation.
            for (ch.Phase += step; ch.Phase >= 1; ch.Phase -= 1)
            {
                ch.Ptr++;

                if (--ch.Bytes <= 0)
                {
                    // End of the sample: again from the latched pointer and length

                    Load(ch);
                }
                ch.Sample = _memory(ch.Ptr);
            }
        }
    }

    private sealed class Channel
    {
        public int Lc, Len, Per, Vol;
        public bool On;
        public int Ptr, Bytes;
        public double Phase;
        public sbyte Sample;
    }

    /// <summary>
    /// The output stage: a one-pole high-pass, a one-pole low-pass and the two-pole low-pass
    /// filter, as a biquad.
    /// </summary>
    private sealed class OutputStage
    {
        public OutputStage(double rate)
        {
            double dt = 1.0 / rate;

            // An RC of 0.03058 s puts the high-pass near 5.2 Hz; 36 µs puts the one-pole low-pass
            // near 4.4 kHz.
            double rc_passive = 0.03058;
            double rc_wave = 36.0e-6;

            // High-pass
            _hp = rc_passive / (rc_passive + dt);
            // Low-pass
            _lp = 1.0 - Math.Exp(-dt / rc_wave);

            double r1 = 10000, r2 = 10000, c1 = 6.8e-9, c2 = 3.9e-9;
            // w0 holds √(R1·R2·C1·C2), about 51.5 µs, giving fc ≈ 3.09 kHz and q ≈ 0.66.
            double w0 = Math.Sqrt(r1 * r2 * c1 * c2);
            double fc = 1.0 / (2.0 * Math.PI * w0); // Cutoff frequency
            double q = w0 / (c2 * (r1 + r2)); // Quality factor
            // This is a bilinear transform prewarped with tan; capping the cutoff at 0.45 of the
            // rate keeps tan finite at low rates.
            double k = Math.Tan(Math.PI * Math.Min(fc, rate * 0.45) / rate);
            double den = 1.0 + k / q + k * k;
            _b0 = k * k / den;
            _b1 = 2.0 * _b0;
            _b2 = _b0;
            _a1 = 2.0 * (k * k - 1.0) / den;
            _a2 = (1.0 - k / q + k * k) / den;
        }

        public void Run(Span<float> x)
        {
            for (int i = 0; i < x.Length; i++)
            {
                // High-pass.
                double s = x[i];
                // y = hp · (y + x − previous x).
                _hpOut = _hp * (_hpOut + s - _hpIn);
                _hpIn = s;
                // One-pole low-pass.
                _lpOut += _lp * (_hpOut - _lpOut);
                double s2 = _lpOut;

                double y = _b0 * s2 + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
                _x2 = _x1;
                _x1 = s2;
                _y2 = _y1;
                _y1 = y;
                x[i] = (float)y;
            }
        }

        private readonly double _hp, _lp, _b0, _b1, _b2, _a1, _a2;
        private double _hpIn, _hpOut, _lpOut, _x1, _x2, _y1, _y2;
    }
}
