using System.Buffers.Binary;
using GoldBox.Core.Sound;

namespace GoldBox.Tests.Core;

public class SoundTests
{
    const int Rate = 44100;
    const int Origin = 0x100;
    const int Voices = 0x60, VoiceSize = 40, Envelope = 0x1A0, Stream = 0x1C0;
    const int SpeakerCount = 2712;   // timer 2 count: 1193182 / 2712 = 440 Hz
    const int TandyCount = 254;      // chip period: 3579545 / (32 * 254) = 440 Hz
    const int NoteTicks = 10;

    /// <summary>
    /// An invented driver image: tune 1 on both devices plays note 0 on voice 0 for ten ticks at
    /// full level, then the gate closes and the level drops to 0.
    /// </summary>
    static PcSoundDriverImage Driver()
    {
        var b = new byte[0x1D0];
        b[0] = 100; // ticks to the first BIOS chain signal
        void W(int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at), (ushort)v);
        W(0x10 + 8, Origin + Stream); // speaker tune 1, voice 0
        W(0x20 + 8, Origin + Stream); // Tandy tune 1, voice 0
        W(0x30, SpeakerCount);
        W(0x48, TandyCount << 6);
        W(Envelope, 0xFFFF); W(Envelope + 2, 0xFFFF); // set level, then hold
        W(Envelope + 18, 0xFFFF);                     // gate end: set level 0, then hold
        // Set EnvBase (field 22), note 0 ending the group for NoteTicks, then Duration 0 ends it.
        byte[] stream = [255, 22, (Origin + Envelope) & 0xFF, (Origin + Envelope) >> 8, 0x00, 0x80, NoteTicks, 255, 0, 0, 0];
        stream.CopyTo(b, Stream);
        return new(Origin, b, Origin + 0x10, Origin + 0x20, Origin + 0x30, Origin + 0x48,
            Origin + Voices, Origin + Voices + 4 * VoiceSize, VoiceSize, 2, 11932, 100);
    }

    static readonly int[] CueWords = [0xFF, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14];

    /// <summary>The mean distance in samples between rising zero crossings.</summary>
    static double Period(ReadOnlySpan<float> s)
    {
        int first = -1, last = -1, n = 0;
        for (int i = 1; i < s.Length; i++)
            if (s[i - 1] < 0 && s[i] >= 0) { if (first < 0) first = i; last = i; n++; }
        Assert.True(n > 2, "no tone");
        return (last - first) / (double)(n - 1);
    }

    static bool Silent(ReadOnlySpan<float> s) => s.IndexOfAnyExcept(0f) < 0;

    [Theory]
    [InlineData(PcSoundDevice.Pc, SpeakerCount * Rate / 1193182.0)]
    [InlineData(PcSoundDevice.Tandy, 32.0 * TandyCount * Rate / 3579545.0)]
    public void CuePlaysTheTuneForItsTicksThenFallsSilent(PcSoundDevice device, double samples)
    {
        var player = new PcSoundPlayer(Driver(), CueWords, device, Rate, TandyChip.Early);
        var quiet = new float[1000];
        player.Render(quiet);
        Assert.True(Silent(quiet));

        // Step is slot 3, cue word 2: tune 1.
        player.Cue(SoundCue.Step);
        Assert.Equal([2], player.Commands);
        var buffer = new float[Rate / 4];
        player.Render(buffer);
        int tickSamples = (int)(Rate / player.Driver.Image.TickHz);
        Assert.Equal(samples, Period(buffer.AsSpan(0, NoteTicks * tickSamples - 50)), 0.5);
        Assert.True(Silent(buffer.AsSpan((NoteTicks + 1) * tickSamples)));
    }

    [Fact]
    public void AmigaEffectPlaysItsSampleAtThePeriodThenStops()
    {
        // Period table at 0x574, definitions at 0x662, sample pointers at 0x6DA, lengths at 0x716.
        var fx = new byte[0x716 + 15 * 8 - 0x574];
        void W(int at, int v) => BinaryPrimitives.WriteUInt16BigEndian(fx.AsSpan(at - 0x574), (ushort)v);
        W(0x574, 400);
        for (int e = 0; e < 15; e++) // sample 0, note 0, volume 64, duration 5, no decay, one repeat
            new byte[] { 0, 0, 0, 64, 0, 5, 0, 0 }.CopyTo(fx, 0x662 + 8 * e - 0x574);
        W(0x716, 16); // 16 bytes, not looping
        var wave = new byte[16];
        for (int i = 0; i < 16; i++) wave[i] = unchecked((byte)(i < 8 ? 100 : -100));
        var image = new AmigaSoundImage([], [], fx, 0x574, [0x6DA], wave, []);

        AmigaEffectPlayer? player = null;
        var paula = new PaulaSynth(a => player!.SampleAt(a), Rate) { Filter = false };
        player = AmigaEffectPlayer.Create(image, paula);
        Assert.NotNull(player);
        Assert.True(player.Play(2));
        const int tick = Rate / 50;
        var left = new float[20 * tick];
        var right = new float[20 * tick];
        for (int t = 0; t < 20; t++)
        {
            player.Tick();
            paula.Render(left.AsSpan(t * tick, tick), right.AsSpan(t * tick, tick));
        }

        // The first tick latches the sample with the voice off; it sounds from the second tick for
        // two runs of five ticks, and channel 0 is the left side only.
        Assert.True(Silent(left.AsSpan(0, tick)));
        Assert.Equal(16 * 400 * Rate / PaulaSynth.PalClock, Period(left.AsSpan(tick, 11 * tick)), 0.5);
        Assert.True(Silent(left.AsSpan(12 * tick)));
        Assert.True(Silent(right));
    }
}
