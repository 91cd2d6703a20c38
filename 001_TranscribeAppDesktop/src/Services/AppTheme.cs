namespace TranscribeApp.Desktop.Services;

/// <summary>
/// System follows the Windows app theme setting; Light and Dark force a theme.
/// </summary>
public enum AppTheme { System, Light, Dark }
