namespace TranscribeApp.Desktop.Services;

/// <summary>
/// System presumably follows the operating system setting; Light and Dark force a theme.
/// </summary>
public enum AppTheme { System, Light, Dark }
