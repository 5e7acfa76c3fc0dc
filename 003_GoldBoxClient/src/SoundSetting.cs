using System;
using System.Collections.Generic;
using GoldBox.Client.Audio;

namespace GoldBox.Client;

/// <summary>
/// The Controls screen's SOUND row: steps the device through off, speaker, Tandy, early Tandy and (with
/// the Amiga sounds) Amiga, saving the choice; and the mute key, which silences the sound until
/// pressed again without touching the setting.
/// </summary>
public sealed class SoundSetting
{
    private readonly ClientSettings _settings;
    private readonly Action<ClientSoundDevice?> _setDevice;
    private readonly Func<ClientSoundDevice?, bool>? _makeAudio;
    private readonly Func<bool> _hasAmigaEffects;
    private bool _muted;

    /// <param name="setDevice">Switches the open output to a device (null = off).</param>
    /// <param name="makeAudio">Opens an output for the device when none is open yet; true when it did.</param>
    /// <param name="hasAmigaEffects">Whether the Amiga sounds exist, so Amiga is offered.</param>
    public SoundSetting(ClientSettings settings, Action<ClientSoundDevice?> setDevice,
        Func<ClientSoundDevice?, bool>? makeAudio = null, Func<bool>? hasAmigaEffects = null)
    {
        _settings = settings;
        _setDevice = setDevice;
        _makeAudio = makeAudio;
        _hasAmigaEffects = hasAmigaEffects ?? (() => false);
    }

    /// <summary>The row's text, e.g. "SOUND: TANDY" or "SOUND: SPEAKER (MUTED)".</summary>
    public string Row => "SOUND: " + ClientAudio.Word(ClientAudio.Parse(_settings.Sound)).ToUpperInvariant()
        + (_muted ? " (MUTED)" : "");

    /// <summary>The next (or previous) device; the choice is saved and heard at once, and ends a mute.</summary>
    public void Step(bool forward)
    {
        var devices = new List<ClientSoundDevice?> { null, ClientSoundDevice.Speaker, ClientSoundDevice.Tandy, ClientSoundDevice.TandyEarly };
        if (_hasAmigaEffects()) devices.Add(ClientSoundDevice.Amiga);
        // A device not on the list (Amiga without its sounds) steps as if it were off.
        int at = Math.Max(0, devices.IndexOf(ClientAudio.Parse(_settings.Sound)));
        var device = devices[(at + (forward ? 1 : devices.Count - 1)) % devices.Count];
        _settings.Sound = ClientAudio.Word(device);
        _settings.Save();
        _muted = false;
        if (_makeAudio?.Invoke(device) != true) _setDevice(device);
    }

    /// <summary>Silences the sound, or brings the chosen device back.</summary>
    public void ToggleMute()
    {
        _muted = !_muted;
        _setDevice(_muted ? null : ClientAudio.Parse(_settings.Sound));
    }
}
