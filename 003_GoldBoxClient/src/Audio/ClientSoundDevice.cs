namespace GoldBox.Client.Audio;

/// <summary>The sound device the client plays through: the PC speaker, the Tandy chip (late or early model) or the Amiga's.</summary>
public enum ClientSoundDevice
{
    Speaker,
    Tandy,
    TandyEarly,
    Amiga,
}
