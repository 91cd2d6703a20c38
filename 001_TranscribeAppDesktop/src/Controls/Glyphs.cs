/*
 * Declares the small state enums that the desktop controls switch on, and a static table of
 * icon-font glyphs, each held as a one-character string constant. The constants are compile-time
 * literals, so callers get their values baked in. None of the enums give explicit values, so each
 * member's number follows its declaration order from zero.
 */
namespace TranscribeApp.Desktop.Controls;

public enum AiPanelState { Empty, Running, Done, Failed }
public enum DictationState { Connecting, Listening, Processing, Done, Error, BlockedElevated }
public enum RecordState { Idle, Recording, Paused, Uploading }
public enum RecordingStatus { Ready, Processing, Failed }
public enum Severity { Info, Success, Warning, Error }

/// <summary>Icon font codepoints.</summary>
public static class Glyphs
{
    /// <summary>
    /// Each glyph is a single UTF-16 code unit in the Unicode private-use range, so it shows as an
    /// icon only in a font that maps that codepoint.
    /// </summary>
    public const string Microphone = "\uE720";
    public const string Stop = "\uE71A";
    public const string Play = "\uE768";
    public const string Pause = "\uE769";
    public const string Previous = "\uE892";
    public const string Next = "\uE893";
    public const string Settings = "\uE713";
    public const string Keyboard = "\uE765";
    public const string Note = "\uE70B";
    public const string Globe = "\uE774";
    public const string Help = "\uE897";
    public const string Search = "\uE721";
    public const string Add = "\uE710";
    public const string Delete = "\uE74D";
    public const string More = "\uE712";
    public const string Copy = "\uE8C8";
    public const string Upload = "\uE898";
    public const string Tag = "\uE8EC";
    public const string Close = "\uE711";
    public const string People = "\uE716";
    public const string ChevronDown = "\uE70D";
    public const string Check = "\uE73E";
    public const string Error = "\uE783";
    public const string Info = "\uE946";
    public const string Warning = "\uE7BA";
    public const string Refresh = "\uE72C";
    public const string List = "\uE8FD";
    public const string Swap = "\uE8AB";
    public const string Theme = "\uE793";
}
