using NAudio.CoreAudioApi;

namespace TranscribeApp.Core.Audio;

/// <summary>A capture device as the settings list it; an empty id stands for the system default.</summary>
public sealed record AudioDevice(string Id, string Name);

public static class AudioDevices
{
    /// <summary>The system default first, then every active microphone.</summary>
    public static IReadOnlyList<AudioDevice> Microphones()
    {
        using var devices = new MMDeviceEnumerator();
        List<AudioDevice> list = [new("", "Padrão do Windows")];
        foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            list.Add(new(device.ID, device.FriendlyName));
        return list;
    }

    /// <summary>The chosen microphone, or the default one when no id is given.</summary>
    public static MMDevice OpenMicrophone(string? id)
    {
        using var devices = new MMDeviceEnumerator();
        return string.IsNullOrEmpty(id)
            ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
            : devices.GetDevice(id);
    }
}
