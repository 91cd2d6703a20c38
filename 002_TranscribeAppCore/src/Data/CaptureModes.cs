namespace TranscribeApp.Core.Data;

// Values stored in the capture_mode setting (SettingsStore.CaptureMode). Named once so no call site compares raw strings and silently disagrees.
public static class CaptureModes
{
    /// <summary>This computer's voice and the other side of the call, mixed.</summary>
    public const string Meeting = "meeting";
    /// <summary>This computer's voice only.</summary>
    public const string Microphone = "mic";
}
