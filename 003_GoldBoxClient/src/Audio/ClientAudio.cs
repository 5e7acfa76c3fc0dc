using System;

using GoldBox.Core.Sound;
using GoldBox.Data.Por;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GoldBox.Client.Audio;

/// <summary>
/// Sound cues rendered locally through MonoGame's dynamic audio buffer, a sixtieth of a
/// second at a time: the PC speaker and Tandy tunes through the game's sound player, and
/// the Amiga songs and effects through the image's music player.
/// </summary>
public sealed class ClientAudio : ISoundSink, IDisposable
{
    /// <summary>The output rate, 44.1kHz.</summary>
    public const int SampleRate = 44100;
    /// <summary>
    /// 44100 / 60 = 735 stereo frames per chunk, which is 2940 bytes at 16 bits a side.
    /// </summary>
    private const int Chunk = 735; // 1/60s

    /// <summary>How long a bracket must have been open for <see cref="EndResident"/> to
    /// close it at once; a shorter one is closed by the buffer fill once the device falls
    /// quiet.</summary>
    private static readonly TimeSpan DrawnBracket = TimeSpan.FromMilliseconds(15);
    /// <summary>
    /// Read once. Logging is on only when the variable is exactly "1".
    /// </summary>
    private static readonly bool LogCalls = Environment.GetEnvironmentVariable("GOLDBOX_SOUND_LOG") == "1";
    /// <summary>
    /// One clock serves every instance: it times brackets, holds and waits as well as stamping the
    /// log.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    private static void Log(string what)
    {
        if (LogCalls) Console.Error.WriteLine($"sound {Clock.Elapsed.TotalSeconds:F3} {what}");
    }

    private readonly PorSound _sound;
    /// <summary>
    /// Guards the device, the player and the bracket state, which both the game's calls (possibly
    /// off the UI thread) and the buffer fill touch.
    /// </summary>
    private readonly object _lock = new();
    private PcSoundPlayer? _player;
    private readonly AmigaMusic? _music;
    private ClientSoundDevice? _device;
    private readonly DynamicSoundEffectInstance _out;
    /// <summary>
    /// Reused on every fill, so a chunk allocates nothing.
    /// </summary>
    private readonly float[] _samples = new float[Chunk];
    private readonly float[] _right = new float[Chunk];
    private readonly byte[] _bytes = new byte[Chunk * 4];
    private bool _resident, _closing;
    private TimeSpan _openedAt;
    private readonly int _uiThread;
    /// <summary>
    /// Volatile because the setter writes it without the lock.
    /// </summary>
    private volatile bool _instant;

    private ClientAudio(PorSound sound, ClientSoundDevice? device, AmigaMusic? music,
                        DynamicSoundEffectInstance output, int uiThread)
    {
        _sound = sound;
        _music = music;
        // The player must exist before the first fill below renders from it. SetDevice does not
        // touch _out.
        SetDevice(device);
        _out = output;
        _uiThread = uiThread;
        _out.BufferNeeded += FillBuffers;
        // Queues buffers before Play so playback does not start empty.
        FillBuffers(_out, EventArgs.Empty); // prime the ring before it runs dry
        _out.Play();
    }

    /// <summary>The sound device a settings word names: "speaker", "pc" or "p"; "tandy" or
    /// "t"; "tandy-early" or "pcjr"; "amiga" - and null (off) for any other word.</summary>
    public static ClientSoundDevice? Parse(string? word) => word?.Trim().ToLowerInvariant() switch
    {
        "speaker" or "pc" or "p" => ClientSoundDevice.Speaker,
        "tandy" or "t" => ClientSoundDevice.Tandy,
        "tandy-early" or "pcjr" => ClientSoundDevice.TandyEarly,
        "amiga" => ClientSoundDevice.Amiga,
        _ => null
    };

    /// <summary>A device's settings word: <see cref="Parse"/> reads every one back.</summary>
    public static string Word(ClientSoundDevice? device) => device switch
    {
        ClientSoundDevice.Speaker => "speaker",
        ClientSoundDevice.Tandy => "tandy",
        ClientSoundDevice.TandyEarly => "tandy-early",
        ClientSoundDevice.Amiga => "amiga",
        _ => "off"
    };

    /// <summary>The sound set and Amiga image turned into an output, or null when there is
    /// neither or the machine has no audio output.</summary>
    public static ClientAudio? Open(PorSound? sound, ClientSoundDevice? device, AmigaSoundImage? amiga = null)
    {
        if (sound is null && amiga is null) return null;
        DynamicSoundEffectInstance? output = null;
        try
        {
            var music = amiga is null ? null : new AmigaMusic(amiga, SampleRate);
            output = new DynamicSoundEffectInstance(SampleRate, AudioChannels.Stereo);
            // sound is null when only the Amiga image is given; SetDevice then leaves only Amiga
            // on.
            return new ClientAudio(sound!, device, music, output, Environment.CurrentManagedThreadId);
        }
        catch (Exception e) when (e is NoAudioHardwareException or InvalidOperationException
                                  or TypeInitializationException or DllNotFoundException)
        {
            // The output may already have been made when a later step throws.
            output?.Dispose();
            Console.Error.WriteLine("sound off: no audio output (" + e.Message + ")");
            return null;
        }
    }

    public ClientSoundDevice? Device { get { lock (_lock) return _device; } }

    /// <summary>Start, swap or stop the output. Amiga falls back to the speaker when the
    /// image carries no effects, and with no tune set only Amiga stays on.</summary>
    public void SetDevice(ClientSoundDevice? device)
    {
        lock (_lock)
        {
            // no Amiga effects to play: the speaker stands in
            if (device == ClientSoundDevice.Amiga && !HasAmigaEffects) device = ClientSoundDevice.Speaker;
            // no tune set at all: silence
            if (_sound is null && device != ClientSoundDevice.Amiga) device = null;
            // Asking for the same device again leaves the running player and tune untouched.
            if (_device == device) return;
            // leaving Amiga, or turning sound off, stops the image's tune
            if (_device == ClientSoundDevice.Amiga || device is null) _music?.Play(0);
            _device = device;
            // Each swap builds a fresh player and drops whatever the old one was playing. A Cue
            // waiting on the old player sees it replaced and returns.
            _player = device switch
            {
                ClientSoundDevice.Speaker => _sound!.Player(PcSoundDevice.Pc, SampleRate, TandyChip.Original),
                ClientSoundDevice.Tandy => _sound!.Player(PcSoundDevice.Tandy, SampleRate, TandyChip.Original),
                ClientSoundDevice.TandyEarly => _sound!.Player(PcSoundDevice.Tandy, SampleRate, TandyChip.Early),
                _ => null
            };
            // Any bracket belonged to the old player, so the new one is never sent an end it did
            // not begin.
            _resident = false;
            _closing = false;
        }
    }

    /// <summary>Whether the image carries its own effect waves: only then is Amiga kept
    /// as the device (see <see cref="SetDevice"/>).</summary>
    public bool HasAmigaEffects => _music?.HasEffects ?? false;

    /// <summary>Plays the image's song while any sound device is on.</summary>
    public void PlaySong(int song)
    {
        if (_music is null) return;
        lock (_lock)
            if (_device.HasValue)
            {
                Log($"song {song}");
                _music.Play(song);
            }
    }

    /// <summary>When set, a cue that arrives outside a bracket while the player is still
    /// busy is skipped, and no cue is awaited.</summary>
    public bool Instant { get => _instant; set => _instant = value; }

    /// <summary>Plays a cue on the current device. On Amiga the Beep cue plays song 0 and
    /// every other cue the image's effect; on the PC models a cue outside a bracket is
    /// awaited, off the UI thread, until the player falls quiet or half a second has
    /// gone.</summary>
    public void Cue(SoundCue cue)
    {
        PcSoundPlayer p;
        bool awaited;
        lock (_lock)
        {
            // Amiga is only set when the image carries effects, so _music is present here.
            if (_device == ClientSoundDevice.Amiga)
            {
                Log($"amiga {cue}");
                if (cue == SoundCue.Beep) _music!.Play(0); else _music!.PlayEffect(cue);
                return;
            }
            if (_player is not { } player) return;
            p = player;
            if (_instant && !_resident && p.Busy) { Log($"{cue} skipped (instant)"); return; }
            Log(cue.ToString());
            // A short bracket still waiting to close is closed first, so the new cue does not land
            // inside it.
            if (_resident && _closing) CloseBracket();
            // Lets the next fill render the cue at once rather than hold off.
            _held = false;
            p.Cue(cue);
            _awaited = awaited = !_resident && !_instant;
        }
        // The UI thread never waits, so sound cannot hold up a frame.
        if (!awaited || Environment.CurrentManagedThreadId == _uiThread) return;
        var waitUntil = Clock.Elapsed;
        // Waits at most 500 ms, however long the cue runs.
        while (Clock.Elapsed - waitUntil < TimeSpan.FromMilliseconds(500))
        {
            lock (_lock)
                if (!ReferenceEquals(_player, p) || !p.Busy) return;
            System.Threading.Thread.Sleep(2);
        }
    }

    /// <summary>Opens a bracket on the player, once, and notes when it opened.</summary>
    public void BeginResident()
    {
        Log("(");
        lock (_lock)
        {
            // Cleared even when a bracket is already open: a short close still pending is called
            // off and the bracket runs on.
            _held = false;
            _closing = false;
            // Off and Amiga have no player, and an open bracket is not opened twice.
            if (_player is null || _resident) return;
            _resident = true;
            _openedAt = Clock.Elapsed;
            _player.BeginResident();
        }
    }

    /// <summary>The bracket's end: one open for <see cref="DrawnBracket"/> or longer closes
    /// at once; a shorter one is closed by the buffer fill once the device falls
    /// quiet.</summary>
    public void EndResident()
    {
        Log(")");
        lock (_lock)
            if (_resident)
            {
                // A bracket opened 20 ms ago closes here; one opened 5 ms ago waits for the fill.
                if (Clock.Elapsed - _openedAt >= DrawnBracket) CloseBracket();
                else _closing = true;
            }
    }

    /// <summary>Plays a cue in a bracket of its own: on Amiga as the image's effect, on the
    /// PC models after closing any open bracket.</summary>
    public void EmptyResident(SoundCue cue)
    {
        Log($"({cue})");
        lock (_lock)
        {
            if (_device == ClientSoundDevice.Amiga) { _music!.PlayEffect(cue); return; }
            if (_player is not { } p) return;
            // Closes the open bracket first so brackets never nest on the player.
            if (_resident) CloseBracket();
            p.BeginResident();
            p.Cue(cue);
            p.EndResident();
        }
    }

    private void CloseBracket()
    {
        // Callers hold _lock.
        _player?.EndResident();
        _resident = false;
        _closing = false;
    }

    /// <summary>Pumps MonoGame's audio events, called from the window's update.</summary>
    internal void Update() => FrameworkDispatcher.Update();

    /// <summary>Whether the last cue is awaited; handed to the player's render.</summary>
    private bool _awaited;

    /// <summary>Whether the player last ran short of a chunk.</summary>
    private bool _held;
    /// <summary>When the player ran short; the fill holds off for <see cref="HoldFor"/>
    /// while two buffers are still queued.</summary>
    private TimeSpan _heldSince;
    private static readonly TimeSpan HoldFor = TimeSpan.FromMilliseconds(16);

    private void FillBuffers(object? sender, EventArgs args)
    {
        // Keeps up to three 735-frame buffers queued, about 50 ms ahead.
        while (_out.PendingBufferCount < 3)
        {
            var n = Chunk;
            lock (_lock)
            {
                // after a short chunk, wait while enough is still queued
                if (_held && Clock.Elapsed - _heldSince < HoldFor && _out.PendingBufferCount >= 2) break;
                _held = false;
                if (_player is { } p)
                {
                    n = p.Render(_samples, _awaited);
                    // a short chunk ends the wait for the cue and holds off the next fill
                    if (n < Chunk) { Array.Clear(_samples, n, Chunk - n); _awaited = false; _held = true; _heldSince = Clock.Elapsed; }
                    // a short bracket closes once the device falls quiet
                    if (_resident && _closing && !p.Driver.Busy(p.Device)) CloseBracket();
                }
                else Array.Clear(_samples);
                Array.Copy(_samples, _right, Chunk); // PC is the same on both sides; Amiga differs per side
                // The tune renders into both sides over the same n frames, and only while some
                // device is on.
                if (_device.HasValue) _music?.Render(_samples.AsSpan(0, n), _right.AsSpan(0, n));
            }
            for (var i = 0; i < n; i++)
            {
                // Clamped, then scaled to 16 bits: 1.0 gives 32767, and 0.5 gives 16384 after
                // rounding.
                var l = (int)Math.Round(Math.Clamp(_samples[i], -1f, 1f) * 32767);
                var r = (int)Math.Round(Math.Clamp(_right[i], -1f, 1f) * 32767);
                // Little-endian, left then right, 4 bytes a frame.
                _bytes[4 * i] = (byte)l;
                _bytes[4 * i + 1] = (byte)(l >> 8);
                _bytes[4 * i + 2] = (byte)r;
                _bytes[4 * i + 3] = (byte)(r >> 8);
            }
            // A chunk with no frames submits nothing.
            if (n > 0) _out.SubmitBuffer(_bytes, 0, 4 * n);
        }
    }

    public void Dispose()
    {
        // Unsubscribed first, so the event starts no fill while the buffer is stopped and
        // disposed.
        _out.BufferNeeded -= FillBuffers;
        _out.Stop();
        _out.Dispose();
    }
}
