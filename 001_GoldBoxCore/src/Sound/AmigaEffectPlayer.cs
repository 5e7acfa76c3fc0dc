/*
 * Loads fifteen sound effects and their samples from a sound image, then drives one output channel
 * through a register interface, one Tick per frame. Create checks every table offset, sample index
 * and sample range before building immutable Effect and Sample records, and returns null on any
 * inconsistency. Play only records a request, which the next Tick starts; otherwise Tick advances
 * the active effect through Step. Each Tick then writes the period, control and volume words.
 * Every twentieth Tick it also writes the loop region of the current sample, if that sample loops.
 */
using System.Buffers.Binary;

namespace GoldBox.Core.Sound;

public sealed class AmigaEffectPlayer
{
    /// <summary>
    /// Added to sample offsets before they are written to the output; SampleAt subtracts it again
    /// to find the byte.
    /// </summary>
    public const int Base = 0x0200_0000;

    const int PeriodTable = 0x574;
    const int Definitions = 0x662;
    const int SamplePointers = 0x6DA;
    const int SampleLengths = 0x716;
    const int EffectCount = 15;
    const int PeriodCount = 60;
    const int DefinitionSize = 8;

    readonly IPaulaRegisters _output;
    readonly Effect[] _effects;
    readonly Sample[] _samples;
    readonly int[] _periods;
    readonly byte[] _sampleBytes;
    Effect _effect;
    Sample _sample;
    int _remaining;
    int _period;
    int _volume;
    int _repeats;
    bool _active;
    bool _alternate;
    /// <summary>
    /// A value of -1 means nothing is pending. Play stores an index here, and Start clears it.
    /// </summary>
    int _request = -1;
    /// <summary>
    /// Counts Ticks down to the next loop-region write, then is reset to 20.
    /// </summary>
    int _repeatClock = 20;

    AmigaEffectPlayer(
        IPaulaRegisters output, Effect[] effects, Sample[] samples, int[] periods, byte[] sampleBytes)
    {
        _output = output;
        _effects = effects;
        _samples = samples;
        _periods = periods;
        _sampleBytes = sampleBytes;
    }

    public static AmigaEffectPlayer? Create(AmigaSoundImage image, IPaulaRegisters output)
    {
        // Fits takes an absolute table address and checks that size bytes are available from it in
        // Effects. For example, with an origin of 0x500, PeriodTable needs Effects to hold at
        // least 0x74 + 120 bytes.
        if (image.EffectsOrigin < 0 || !Fits(PeriodTable, 60 * 2) || !Fits(Definitions, 60 * 2) ||
            !Fits(SamplePointers, EffectCount * 4))
            return null;

        var effects = new Effect[EffectCount];
        var samples = new Sample[EffectCount];
        var periods = new int[PeriodCount];
        for (var i = 0; i < PeriodCount; i++)
            periods[i] = U16(PeriodTable + 2 * i);
        for (var effect = 0; effect < EffectCount; effect++)
        {
            var d = Span(Definitions + effect * DefinitionSize);
            // Each definition is eight bytes: sample index, note, parameter, volume, flags,
            // duration, decay and a signed repeat count, stored in the same order as the Effect
            // record.
            int sample = d[0], sampleDescriptor = SamplePointers + sample * 4;
            var lengths = SampleLengths + sample * 8;
            if (sample >= EffectCount || d[1] >= PeriodCount || !Fits(lengths, 8) ||
                !image.EffectRelocs.Contains(sampleDescriptor))
                return null;
            // Flag value 4 makes Step use the parameter as a period-table index, so the parameter
            // must be in range.
            if ((d[4] & 4) != 0 && d[2] >= PeriodCount)
                return null;
            var address = BinaryPrimitives.ReadInt32BigEndian(Span(sampleDescriptor));
            var length = U16(lengths);
            var repeatOffset = U16(lengths + 2);
            var repeatLength = U16(lengths + 4);
            var loops = (U16(lengths + 6) & 0xFF) != 0;
            // The whole sample must lie inside EffectSamples, and so must the repeat region when
            // the sample loops. Writing the bounds as subtractions avoids summing the address with
            // the lengths.
            if (address < 0 || address > image.EffectSamples.Length - length ||
                loops && address > image.EffectSamples.Length - repeatOffset - repeatLength)
                return null;
            effects[effect] = new(sample, d[1], d[2], d[3], d[4], d[5], d[6], unchecked((sbyte)d[7]));
            // Effects sharing a sample index rebuild the same record from the same table entries.
            samples[sample] = new(address + Base, length, repeatOffset, repeatLength, loops);
        }
        return new(output, effects, samples, periods, image.EffectSamples);

        bool Fits(int at, int size) =>
            at >= image.EffectsOrigin && at - image.EffectsOrigin <= image.Effects.Length - size;
        System.ReadOnlySpan<byte> Span(int at) =>
            image.Effects.AsSpan(at - image.EffectsOrigin);
        int U16(int at) => BinaryPrimitives.ReadUInt16BigEndian(Span(at));
    }

    public sbyte SampleAt(int address)
    {
        var offset = address - Base;
        // The unsigned comparison rejects both negative offsets and offsets past the end, and
        // returns zero for them.
        return unchecked((uint)offset < (uint)_sampleBytes.Length ? (sbyte)_sampleBytes[offset] : default);
    }

    public bool Play(int effect)
    {
        // A valid index replaces any request that has not started yet.
        if (unchecked((uint)effect >= (uint)EffectCount))
            return false;
        _request = effect;
        return true;
    }

    public void Tick()
    {
        // Retrigger is true when an effect was just started or is inactive, and it clears the low
        // bit of the control word.
        var retrigger = !_active;
        if (_request >= 0)
        {
            Start();
            retrigger = true;
        }
        else if (_active)
        {
            Step();
            retrigger = !_active;
        }

        _output.Word(0xA6, _period);
        _output.Word(0xB6, 0);
        _output.Word(0xC6, 0);
        _output.Word(0xD6, 0);
        var control = 0x8200 | (retrigger ? 0 : 1);
        _output.Word(0x96, control);
        _output.Word(0x96, control ^ 0xFFFF);
        _output.Word(0xA8, _volume);
        _output.Word(0xB8, 0);
        _output.Word(0xC8, 0);
        _output.Word(0xD8, 0);
        if (--_repeatClock != 0)
            return;
        if (_sample.Loops)
        {
            _output.Word(0xA4, _sample.RepeatLength / 2);
            _output.Long(0xA0, _sample.Address + _sample.RepeatOffset);
        }
        _repeatClock = 20;
    }

    void Start()
    {
        _effect = _effects[_request];
        _sample = _samples[_effect.Sample];
        _request = -1;
        _active = true;
        _remaining = _effect.Duration;
        _period = _periods[_effect.Note];
        _volume = _effect.Volume;
        _repeats = _effect.Repeats;
        _output.Long(0xA0, _sample.Address);
        _output.Word(0xA4, _sample.Length / 2);
        _output.Word(0x96, 1);
    }

    void Step()
    {
        // Repeats of -1 never count down. When the duration runs out, a non-negative repeat count
        // restarts it. With Repeats 1, the countdown runs three times before decay begins.
        if (_effect.Repeats != -1 && _remaining == 0)
        {
            if (_repeats >= 0)
            {
                _repeats--;
                _remaining = _effect.Duration;
                return;
            }
            // Volume then falls by Decay each Step until it would go negative, and a zero Decay
            // stops at once. For example, volume 40 with decay 16 gives 24, then 8, then stops at
            // 0.
            if (_effect.Decay == 0 || (_volume -= _effect.Decay) < 0)
            {
                _active = false;
                _volume = 0;
            }
            return;
        }
        if (_effect.Repeats != -1)
            _remaining = unchecked(_remaining - 1);
        // Flag 4 sets the period from the parameter's table entry on every other Step. Otherwise
        // flag 2 raises the period by the parameter and flag 1 lowers it, masked to 12 bits,
        // unless the period equals the value tested.
        if ((_effect.Flags & 4) != 0)
        {
            if (!_alternate) _period = _periods[_effect.Parameter];
            _alternate = !_alternate;
        }
        else if ((_effect.Flags & 2) != 0 && _period != 3424)
            _period = unchecked((_period + _effect.Parameter) & 0xFFF);
        else if ((_effect.Flags & 2) == 0 && (_effect.Flags & 1) != 0 && _period != 113)
            _period = unchecked((_period - _effect.Parameter) & 0xFFF);
    }

    /// <summary>
    /// The fields follow the eight definition bytes in order, and only Repeats is read as signed.
    /// </summary>
    readonly record struct Effect(
        int Sample, int Note, int Parameter, int Volume, int Flags, int Duration, int Decay, sbyte Repeats);
    readonly record struct Sample(
        int Address, int Length, int RepeatOffset, int RepeatLength, bool Loops);
}
