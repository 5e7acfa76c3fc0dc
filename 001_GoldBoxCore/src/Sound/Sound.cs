/*
 * Turns game sound data into float sample buffers for two hardware families. AmigaMusic drives a
 * Paula synth from a music player or an optional effect player, and calls one of them once per
 * tick while it renders. On the PC side, PcSoundDriver runs tune byte code inside a 64 KB copy of
 * a driver image and emits port writes. PcSoundPlayer receives those writes as the driver's
 * ISoundPorts, feeds them to speaker and SN76489 synths, queues game commands, and ticks the
 * driver between sample chunks while installed. Driver voice state lives only in that memory
 * array, as little-endian words at fixed field offsets.
 */
namespace GoldBox.Core.Sound;

/// <summary>
/// Mixes Amiga music and effects through one Paula synth; while an effect runs, Render ticks the
/// effect player instead of the music player.
/// </summary>
public sealed class AmigaMusic
{
    /// <summary>
    /// Rate at which Render advances whichever player is active.
    /// </summary>
    public const double TickHz = 49.92040928347244;
    private readonly AmigaMusicPlayer _player;
    private readonly AmigaEffectPlayer? _effects;
    private readonly int[] _cues;
    private readonly PaulaSynth _paula;
    /// <summary>
    /// Fractional, so the tick spacing in samples stays exact over time; at 44100 Hz it is about
    /// 883.4 samples.
    /// </summary>
    private readonly double _samplesPerTick;
    /// <summary>
    /// Samples left before the next player tick; it may go negative or fractional and is carried
    /// over between Render calls.
    /// </summary>
    private double _untilTick;
    private bool _playingEffects;

    public AmigaMusic(AmigaSoundImage image, int sampleRate)
    {
        _paula = new PaulaSynth(SampleAt, sampleRate);
        _player = new AmigaMusicPlayer(image, _paula);
        _effects = AmigaEffectPlayer.Create(image, _paula);
        _cues = image.Cues;
        _samplesPerTick = sampleRate / TickHz;
    }
    public AmigaMusicPlayer Player => _player;
    public bool HasEffects => _effects is not null;
    public bool Filter { get => _paula.Filter; set => _paula.Filter = value; }
    public int Mute { get => _paula.Mute; set => _paula.Mute = value; }

    /// <summary>
    /// Sample fetch handed to Paula: addresses below 0x0200_0000 go to the music image, higher ones
    /// go to the effect player, or read as silence when there is none.
    /// </summary>
    private sbyte SampleAt(int address)
    {
        if (address < 0x0200_0000) return _player.SampleAt(address);
        var effects = _effects;
        return effects is null ? (sbyte)0 : effects.SampleAt(address);
    }

    public void Play(int song) { _playingEffects = false; _player.PlaySong(song); }
    /// <summary>
    /// Cue values map to cue-table entries by subtracting 3; the unsigned compare rejects cues
    /// below 3 and above 13 in one test, MissileOut is skipped, and effects take over Tick only if
    /// Play accepts the cue.
    /// </summary>
    public void PlayEffect(SoundCue cue)
    {
        int index = (int)cue - 3;
        if (cue == SoundCue.MissileOut || (uint)index > 10 || index >= _cues.Length) return;
        if (_effects?.Play(_cues[index]) == true) _playingEffects = true;
    }

    /// <summary>
    /// Renders in chunks that end at the next tick, so a player tick falls between chunks rather
    /// than inside one.
    /// </summary>
    public void Render(Span<float> left, Span<float> right)
    {
        for (int offset = 0; offset < left.Length; )
        {
            if (_untilTick <= 0)
            {
                if (_playingEffects) _effects!.Tick(); else _player.Tick();
                _untilTick += _samplesPerTick;
            }
            // The chunk is at least one sample, so a remaining fraction such as 0.4 still makes
            // progress; the leftover then goes negative and is absorbed by the next +=
            // _samplesPerTick.
            int count = Math.Min(left.Length - offset, Math.Max(1, (int)Math.Ceiling(_untilTick)));
            _paula.Render(left.Slice(offset, count), right.Slice(offset, count));
            _untilTick -= count;
            offset += count;
        }
    }
}

public static class PcSoundConfig
{
    /// <summary>
    /// Maps a configuration letter to a device; any other letter means no PC sound device.
    /// </summary>
    public static PcSoundDevice? FromLetter(char letter) => letter switch { 'P' => PcSoundDevice.Speaker, 'T' => PcSoundDevice.Tandy, _ => null };
}

/// <summary>
/// Runs the sound driver's byte code over a private 64 KB image, four voices per device, each a
/// record of 16-bit fields starting at Duration (offset 0).
/// </summary>
public sealed class PcSoundDriver
{
    private const int Duration = 0, Stream = 2, Period = 4, PeriodAdd = 6, OutPeriod = 8, Level = 10, LevelAdd = 12, Tempo = 14;
    private const int Transpose = 18, GateLen = 20, EnvBase = 22, EnvPos = 24, EnvWait = 26, LfoTable = 28;
    private const int LfoPhase = 30, LfoRate = 32, LfoDepth = 34, LfoWrap = 36;
    /// <summary>
    /// Fields cleared by the 250 and 253 opcodes; Duration, Stream, Tempo and GateLen are kept, so
    /// the sequence position and timing survive a reset.
    /// </summary>
    private static readonly int[] ResetFields = { Period, PeriodAdd, OutPeriod, Level, LevelAdd, 16, Transpose,
        EnvBase, EnvPos, EnvWait, LfoTable, LfoPhase, LfoRate, LfoDepth, LfoWrap };
    private readonly PcSoundDriverImage _d;
    private readonly ISoundPorts _ports;
    private readonly byte[] _m = new byte[0x10000];
    private int _curTune, _spkrVoice, _voiceLeft, _seqVoice, _voiceBase, _freqBase, _seqRet, _voice;
    private byte _port61;
    public bool OutputOn { get; set; } = true;

    public PcSoundDriver(PcSoundDriverImage image, ISoundPorts ports)
    {
        image.Validate();
        _d = image;
        _ports = ports;
        // The image is placed at its own origin, so the absolute table addresses held in the
        // record work as indexes into _m.
        image.Bytes.CopyTo(_m, image.Origin);
        DivCount = image.Bytes[0];
    }
    public PcSoundDriverImage Image => _d;
    public int DivCount { get; private set; }
    public int CurrentTune => _curTune;
    /// <summary>
    /// A device is busy while any of its four voices still has a stream pointer or a nonzero
    /// duration.
    /// </summary>
    public bool Busy(PcSoundDevice device)
    {
        int voices = device == PcSoundDevice.Speaker ? _d.SpeakerVoices : _d.TandyVoices;
        for (int v = 0; v < 4; v++)
            if (W(voices + v * _d.VoiceSize + Stream) != 0 || W(voices + v * _d.VoiceSize + Duration) != 0) return true;
        return false;
    }
    /// <summary>
    /// Addresses wrap at 0xFFFF, so a word at 0xFFFF takes its high byte from 0x0000, as 16-bit
    /// segment arithmetic would.
    /// </summary>
    private int W(int a) => _m[a & 0xFFFF] | (_m[(a + 1) & 0xFFFF] << 8);
    private void SetW(int a, int v) { _m[a & 0xFFFF] = (byte)v; _m[(a + 1) & 0xFFFF] = (byte)(v >> 8); }
    private int B(int a) => _m[a & 0xFFFF];

    /// <summary>
    /// Each tune owns 8 bytes in the song table, one stream word per voice; voices whose word is
    /// zero keep their current state, while the others are cleared and given Duration 1, so their
    /// stream starts on the next tick.
    /// </summary>
    public void Program(PcSoundDevice device, int tune)
    {
        // A single tune number is shared by both devices, so programming either device changes
        // what both Tick paths test.
        _curTune = tune & 0xFFFF;
        int song = (device == PcSoundDevice.Speaker ? _d.SpeakerSongs : _d.TandySongs) + (_curTune << 3);
        int voice = device == PcSoundDevice.Speaker ? _d.SpeakerVoices : _d.TandyVoices;
        for (int v = 0; v < 4; v++, voice += _d.VoiceSize, song += 2)
        {
            int stream = W(song);
            if (stream == 0) continue;
            for (int o = _d.VoiceSize - 2; o >= 0; o -= 2) SetW(voice + o, 0);
            SetW(voice + Stream, stream);
            SetW(voice + Duration, 1);
        }
    }

    /// <summary>
    /// Steps both devices, then counts down DivCount and returns true on the tick where it reaches
    /// zero, reloading it from BiosChainTicks.
    /// </summary>
    public bool Tick()
    {
        TickSpeaker();
        TickTandy();
        if (--DivCount != 0) return false;
        DivCount = _d.BiosChainTicks;
        return true;
    }

    /// <summary>
    /// Only one voice can sound on the speaker: the first voice, in record order, that has a
    /// nonzero level and is still running after its step.
    /// </summary>
    private void TickSpeaker()
    {
        int final = 0;
        if (_curTune != 0)
        {
            _spkrVoice = 0; _voiceLeft = 4; _freqBase = _d.SpeakerNotes; _voiceBase = _d.SpeakerVoices;
            for (_voice = _d.SpeakerVoices; ; _voice += _d.VoiceSize)
            {
                if (W(_voice) != 0)
                {
                    VoiceStep();
                    if (_spkrVoice == 0 && W(_voice + Level) != 0 && W(_voice) != 0) _spkrVoice = _voice;
                }
                if (--_voiceLeft == 0) break;
            }
            if (OutputOn && _spkrVoice != 0)
            {
                int pit = W(_spkrVoice + OutPeriod);
                // PIT channel 2 takes the period low byte first, then the high byte.
                _ports.Out(0x42, (byte)pit); _ports.Out(0x42, (byte)(pit >> 8));
                final = W(_spkrVoice + Level) & 3;
            }
        }
        // Only the low two bits of port 0x61 change; they come from Level & 3, and become zero
        // when no voice is chosen or output is off.
        _port61 = (byte)((_port61 & 0xFC) | final);
        _ports.Out(0x61, _port61);
    }
    private void TickTandy()
    {
        // With output off, voices keep stepping so the tune stays in time, but every channel is
        // muted.
        if (_curTune == 0 || !OutputOn)
        {
            if (_curTune != 0) StepTandyVoices();
            TandyOff();
            return;
        }
        StepTandyVoices();
        int voice = _d.TandyVoices; int ch = 0x80;
        // Latch bytes 0x80, 0xA0, 0xC0 and 0xE0 address the four SN76489 channels; the last one
        // gets no second frequency byte.
        for (int v = 0; v < 4; v++, ch += 0x20, voice += _d.VoiceSize)
        {
            int pit = W(voice + OutPeriod) >> 2;
            // Of the period shifted right by 2, bits 4-7 go into the latch byte and bits 8 and up
            // go into the following data byte.
            int low = (pit & 0xFF) >> 4; int high = pit >> 8;
            _ports.Out(0xC0, (byte)(low ^ ch)); if (ch != 0xE0) _ports.Out(0xC0, (byte)high);
            // Attenuation is the top nibble of the inverted level: Level 0xFFFF gives 0, full
            // volume, and Level 0 gives 15, which for channel 0x80 yields (0x8F)+0x10 = 0x9F.
            int vol = ((0xFFFF - W(voice + Level)) & 0xFFFF) >> 12;
            _ports.Out(0xC0, (byte)((vol ^ ch) + 0x10));
        }
    }
    private void StepTandyVoices()
    {
        _voiceLeft = 4; _freqBase = _d.TandyNotes; _voiceBase = _d.TandyVoices;
        for (_voice = _d.TandyVoices; ; _voice += _d.VoiceSize)
        {
            if (W(_voice) != 0) VoiceStep();
            if (--_voiceLeft == 0) break;
        }
    }
    private void TandyOff()
    { _ports.Out(0xC0, 0x9F); _ports.Out(0xC0, 0xBF); _ports.Out(0xC0, 0xDF); _ports.Out(0xC0, 0xFF); }

    public void Uninstall() { _port61 &= 0xFC; _ports.Out(0x61, _port61); TandyOff(); }

    /// <summary>
    /// Advances one voice by one tick: level and period slides, LFO vibrato, gate countdown,
    /// duration countdown (running the sequence when it expires), then the envelope.
    /// </summary>
    private void VoiceStep()
    {
        int d = _voice;
        SetW(d + Level, W(d + Level) + W(d + LevelAdd));
        SetW(d + Period, W(d + Period) + W(d + PeriodAdd));
        // A phase that stays zero skips the LFO, so a voice with no rate and no phase is left
        // unmodulated.
        int mod = 0, phase = (W(d + LfoPhase) + W(d + LfoRate)) & 0xFFFF;
        if (phase != 0)
        {
            if (phase >= W(d + LfoWrap)) phase = (phase - W(d + LfoWrap)) & 0xFFFF;
            SetW(d + LfoPhase, phase);
            int index = (((short)phase) >> 4) + W(d + LfoTable);
            // The signed table byte times 256 times the signed depth, shifted right by 16; for
            // example a byte of 64 and a depth of 256 give 64 added to the period.
            mod = ((sbyte)B(index) << 8) * (short)W(d + LfoDepth) >> 16 & 0xFFFF;
        }
        SetW(d + OutPeriod, mod + W(d + Period));
        if (W(d + GateLen) != 0)
        {
            SetW(d + GateLen, W(d + GateLen) - 1);
            // When the gate expires, the envelope jumps to entry offset 16 with a wait of 1, so
            // the code below loads that entry in this same step.
            if (W(d + GateLen) == 0) { SetW(d + EnvPos, 16); SetW(d + EnvWait, 1); }
        }
        SetW(d, W(d) - 1);
        if (W(d) == 0) SeqProc();
        // SeqProc moves _voice while it runs, so the record is fetched again.
        d = _voice;
        if (W(d + EnvWait) == 0) return;
        SetW(d + EnvWait, W(d + EnvWait) - 1);
        if (W(d + EnvWait) != 0) return;
        // Envelope entries are 4 bytes, a slope word then a wait word; a wait of 0xFFFF marks an
        // entry whose first word is loaded straight into Level, and the scan moves on past it.
        int entry;
        while (true)
        {
            entry = W(d + EnvBase) + W(d + EnvPos);
            if (W(entry + 2) != 0xFFFF) break;
            int restart = W(entry + 0);
            SetW(d + Level, restart);
            if (restart == 0) SetW(d + LevelAdd, 0);
            SetW(d + EnvPos, W(d + EnvPos) + 4);
        }
        // The entry's slope is added to Level on each following tick until its wait runs out.
        SetW(d + LevelAdd, W(entry + 0)); SetW(d + EnvWait, W(entry + 2));
        SetW(d + EnvPos, W(d + EnvPos) + 4);
    }
    /// <summary>
    /// Interprets a voice's stream until a note group ends or field 0 is set. Bytes below 250 are
    /// notes; 254 loops, 253 switches the record being written, 250 resets fields, 255 sets a
    /// field, 251 returns and the other opcodes call.
    /// </summary>
    private void SeqProc()
    {
        int stream = W(_voice + Stream);
        if (stream == 0) return;
        _seqVoice = _voice;
        while (true)
        {
            int op = B(stream++);
            if (op < 250) { if (Note(op, ref stream)) break; continue; }
            switch (op)
            {
                case 254:
                    int counter = B(stream++); int target = W(stream); stream += 2;
                    int voice = _voice + counter;
                    // The counter is a field of the current record at the given offset; each pass
                    // decrements it and jumps back until it hits zero, and a counter that is
                    // already zero always jumps.
                    if (W(voice) != 0) { SetW(voice, W(voice) - 1); if (W(voice) == 0) continue; }
                    stream = target; continue;
                // Later field writes and notes in this stream go to the other voice, named by a
                // word offset from the device's voice block.
                case 253: _voice = (W(stream) + _voiceBase) & 0xFFFF; stream += 2; Reset(); continue;
                case 250: Reset(); continue;
                case 255:
                    int field = B(stream++); SetW(_voice + field, W(stream)); stream += 2;
                    if (field != Duration) continue;
                    // Setting Duration ends processing with the stream left right after this
                    // instruction.
                    SeqEnd(stream); return;
                case 251: stream = _seqRet; continue;
                default:
                    // A single return address is shared by every voice, so calls cannot nest.
                    _seqRet = (stream + 2) & 0xFFFF; stream = W(stream); continue;
            }
        }
        SeqEnd(stream);
    }
    private void Reset() { foreach (int f in ResetFields) SetW(_voice + f, 0); }
    private void SeqEnd(int stream)
    {
        _voice = _seqVoice;
        // A voice whose duration is still zero has finished, so its stream is cleared and Busy
        // stops counting it.
        if (W(_voice) == 0) stream = 0;
        SetW(_voice + Stream, stream & 0xFFFF);
    }
    /// <summary>
    /// Each note entry is three bytes: a byte whose top three bits pick the target voice, a note
    /// byte, and a length byte; returns true once a note byte has bit 7 set.
    /// </summary>
    private bool Note(int first, ref int stream)
    {
        while (true)
        {
            int p = stream;
            int code = first >> 5;
            int voice = (code * _d.VoiceSize + _voiceBase) & 0xFFFF;
            int tempo = W(_voice + Tempo);
            // Tempo's low byte scales the length when it is above 1; for example tempo 3 and
            // length byte 4 give 12 ticks, which also become the sequencing voice's own wait.
            int length = (tempo & 0xFF) > 1 ? (tempo & 0xFF) * B(p + 1) : B(p + 1);
            SetW(_voice, length);
            int note = B(p) & 127;
            // Only code 0, the first voice of the block, gets a pitch; note 127 is a rest that
            // sets only the wait.
            if (note != 127 && code == 0)
            {
                SetW(voice, length); SetW(voice + GateLen, length);
                int a = (note + W(voice + Transpose)) & 0xFFFF;
                SetW(voice + EnvPos, 0); SetW(voice + EnvWait, 1);
                int count = 255;
                bool below;
                // Splits the note into octave and semitone by repeatedly subtracting the constant
                // 12 (LevelAdd's value): for note 26, count ends at 2 and a at 2.
                do { count = (count + 1) & 0xFF; below = a < LevelAdd; a = (a - LevelAdd) & 0xFFFF; } while (!below);
                a = (a + LevelAdd) & 0xFFFF;
                int shift = count & 31;
                // Each octave halves the period taken from the 12-word note table, so a higher
                // note gives a higher pitch.
                int period = shift >= 16 ? 0 : W(_freqBase + a * 2) >> shift;
                SetW(voice + Period, period); SetW(voice + OutPeriod, period);
            }
            bool stop = (B(p) & 128) != 0;
            stream = p + 2;
            if (stop) return true;
            // Without a stop bit, the next byte is read as the first byte of another note entry,
            // with no opcode check.
            first = B(stream++);
        }
    }
}

/// <summary>
/// Where the driver tables sit inside the loaded bytes, plus the timer settings used to pace it.
/// </summary>
public sealed record PcSoundDriverImage(int Origin, byte[] Bytes, int SpeakerSongs, int TandySongs,
    int SpeakerNotes, int TandyNotes, int SpeakerVoices, int TandyVoices, int VoiceSize,
    int TuneCount, int TimerDivisor, int BiosChainTicks)
{
    public const double PitHz = 1_193_182.0;
    /// <summary>
    /// A divisor of 0 means 65536 to the PIT, giving about 18.2 Hz.
    /// </summary>
    public double TickHz => PitHz / (TimerDivisor == 0 ? 65536 : TimerDivisor);
    /// <summary>
    /// Checks that every table the driver reads lies inside the loaded bytes, so table lookups stay
    /// within the image.
    /// </summary>
    public void Validate()
    {
        int end = Origin + Bytes.Length;
        void In(string what, int at, int len) { if (at < Origin || at + len > end)
                throw new FormatException($"sound driver: {what} at 0x{at:X4} is outside the data 0x{Origin:X4}..0x{end:X4}"); }
        if (VoiceSize < 38 || TuneCount < 1 || BiosChainTicks < 1) throw new FormatException("sound driver: bad voice size, tune count or BIOS chain count");
        In("speaker song table", SpeakerSongs, TuneCount * 8); In("Tandy song table", TandySongs, TuneCount * 8);
        In("speaker notes", SpeakerNotes, 24); In("Tandy notes", TandyNotes, 24);
        In("speaker voices", SpeakerVoices, 4 * VoiceSize); In("Tandy voices", TandyVoices, 4 * VoiceSize);
    }
}

/// <summary>
/// Connects game sound commands to the driver and renders its port writes as audio; commands wait
/// in a queue while a command's playback window is still open.
/// </summary>
public sealed class PcSoundPlayer : ISoundPorts
{
    private const int BeginOp = -1, EndOp = -2;
    private readonly PcSoundDriver _driver;
    private readonly IReadOnlyList<int> _cueWords;
    private readonly PcSpeakerSynth _speaker;
    private readonly Sn76489Synth _tandy;
    private readonly double _samplesPerTick;
    private readonly Queue<int> _ops = new();
    private readonly PcSoundCommandUnit _unit;
    private double _sampleDebt;
    private bool _installed, _resident;
    private int _chainsLeft;

    public List<int> Commands { get; } = new();
    public PcSoundPlayer(PcSoundDriverImage image, IReadOnlyList<int> cueWords, PcSoundDevice device,
        int sampleRate = 44100, TandyChip chip = TandyChip.Ncr8496, PcSoundCommandUnit unit = PcSoundCommandUnit.Por13)
    {
        _unit = unit;
        _driver = new PcSoundDriver(image, this);
        _cueWords = cueWords;
        Device = device;
        SampleRate = sampleRate;
        _speaker = new PcSpeakerSynth(sampleRate);
        _tandy = new Sn76489Synth(sampleRate, chip);
        _samplesPerTick = sampleRate / image.TickHz;
    }
    public int SampleRate { get; }
    public PcSoundDevice Device { get; }
    public PcSoundDriver Driver => _driver;
    public PcSoundCommandUnit Unit => _unit;
    public long Ticks { get; private set; }
    public bool Installed => _installed;
    /// <summary>
    /// Busy while a playback window is counting down, commands are queued, or installed voices
    /// still run.
    /// </summary>
    public bool Busy => _chainsLeft > 0 || _ops.Count > 0 || (_installed && _driver.Busy(Device));
    public ISoundPorts? Tap { get; set; }
    void ISoundPorts.Out(int port, byte value) => Out(port, value);

    /// <summary>
    /// Tap sees every write; channel 0 divisor bytes on port 0x40 reach no synth.
    /// </summary>
    private void Out(int port, byte value)
    {
        Tap?.Out(port, value);
        if (port == 0xC0) _tandy.Out(value);
        else if (port == 0x43) _speaker.Control();
        else if (port != 0x40) _speaker.Out(port, value);
    }
    public void Cue(SoundCue cue) { int index = (int)cue; if ((uint)index < _cueWords.Count) Command(_cueWords[index]); }
    public void Command(int command) { _ops.Enqueue(command & 0xFFFF); Pump(); }
    public void BeginResident() { if (_unit != PcSoundCommandUnit.Por13) return; _ops.Enqueue(BeginOp); Pump(); }
    public void EndResident() { if (_unit != PcSoundCommandUnit.Por13) return; _ops.Enqueue(EndOp); Pump(); }
    /// <summary>
    /// Commands run only when no playback window is open, unless in resident mode, where they run
    /// at once.
    /// </summary>
    private void Pump()
    {
        while (_ops.Count > 0 && (_chainsLeft <= 0 || _resident))
        {
            int op = _ops.Dequeue();
            if (op == BeginOp) { if (!_resident) { _resident = true; Install(); } }
            else if (op == EndOp) { if (_resident) { _resident = false; Uninstall(); } }
            else Run(op);
        }
    }
    /// <summary>
    /// Each non-resident command installs the driver; command 0 also turns output off until command
    /// 1, and values above 1 start tune command-1.
    /// </summary>
    private void Run(int command)
    {
        if (_unit == PcSoundCommandUnit.Cotab13) { RunCotab(command); return; }
        Commands.Add(command);
        if (!_resident) Install();
        switch (command)
        {
            case 0: Silence(); _driver.OutputOn = false; break;
            case 1: _driver.OutputOn = true; break;
            case 255: Silence(); break;
            default: _driver.Program(Device, command - 1); break;
        }
        // Non-resident playback lasts until Tick has reported two chain points; Advance then
        // silences, uninstalls and resumes the queue.
        if (!_resident) _chainsLeft = 2;
    }
    /// <summary>
    /// This unit keeps the driver's install state as it is and opens no playback window; 255
    /// silences and uninstalls, and other commands above 15 are dropped.
    /// </summary>
    private void RunCotab(int command)
    {
        if (command > 15 && command != 255) return;
        Commands.Add(command);
        switch (command)
        {
            case 0: Silence(); break;
            case 1: _driver.OutputOn = true; break;
            case 15: break;
            case 255: Silence(); Uninstall(); break;
            default: _driver.Program(Device, command - 1); break;
        }
    }
    /// <summary>
    /// Tune 0 for both devices; the speaker goes last, so the shared tune number ends up 0.
    /// </summary>
    private void Silence() { _driver.Program(PcSoundDevice.Tandy, 0); _driver.Program(PcSoundDevice.Speaker, 0); }
    public void Suspend()
    {
        Install();
        _driver.Program(PcSoundDevice.Speaker, 0); _driver.Program(PcSoundDevice.Tandy, 0);
        if (_unit == PcSoundCommandUnit.Por13) Uninstall();
    }
    public void StartUp() { Suspend(); if (_unit == PcSoundCommandUnit.Por13) Uninstall(); }
    /// <summary>
    /// Writes 0xB6 to the PIT control port, then the tick divisor low byte and high byte.
    /// </summary>
    private void Install()
    {
        _installed = true;
        int divisor = _driver.Image.TimerDivisor;
        Out(0x43, 0xB6); Out(0x40, (byte)divisor); Out(0x40, (byte)(divisor >> 8));
    }
    private void Uninstall()
    {
        _installed = false;
        Out(0x40, 0xFF); Out(0x40, 0xFF); _driver.Uninstall();
    }
    public void Render(Span<float> buffer) => Render(buffer, false);
    /// <summary>
    /// Returns how many samples were filled; with untilIdle set and the player busy at the start,
    /// it stops as soon as Busy turns false.
    /// </summary>
    public int Render(Span<float> buffer, bool untilIdle)
    {
        buffer.Clear();
        bool untilCondition = untilIdle && Busy;
        for (int offset = 0; offset < buffer.Length; )
        {
            // The driver ticks only while installed; when uninstalled, the rest of the buffer is
            // rendered in one chunk and the debt stays zero.
            if (_installed && _sampleDebt <= 0) { Advance(1); _sampleDebt += _samplesPerTick; }
            if (untilCondition && !Busy) return offset;
            int count = buffer.Length - offset;
            if (_installed) count = Math.Min(count, Math.Max(1, (int)Math.Ceiling(_sampleDebt)));
            var slice = buffer.Slice(offset, count);
            _speaker.Render(slice, count);
            if (Device == PcSoundDevice.Tandy) _tandy.Render(slice, count);
            offset += count;
            _sampleDebt = _installed ? _sampleDebt - count : 0;
        }
        return buffer.Length;
    }
    public void Advance(int ticks)
    {
        for (int i = 0; i < ticks && _installed; i++)
        {
            Ticks++;
            if (!_driver.Tick() || _chainsLeft <= 0) continue;
            // Uninstall clears _installed, so the loop stops after this tick and the next queued
            // command may reinstall the driver.
            if (--_chainsLeft == 0 && !_resident) { Silence(); Uninstall(); Pump(); }
        }
    }
}
