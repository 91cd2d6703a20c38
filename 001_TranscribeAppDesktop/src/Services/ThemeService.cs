namespace TranscribeApp.Desktop.Services;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

/// <summary>
/// Tema claro, escuro ou o do Windows, trocado na hora por um ResourceDictionary
/// (Themes/Tokens.{Light,Dark}.xaml). Os controles se religam sozinhos porque usam
/// DynamicResource, e a barra de título do Windows acompanha por DWM.
/// </summary>
public static class ThemeService
{
    const string PersonalizeKey =
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    const int DwmwaUseImmersiveDarkMode = 20;

    public static AppTheme Mode { get; private set; }
    public static bool IsDark { get; private set; }

    /// <summary>Disparado depois de cada troca, para janelas que pintam à mão.</summary>
    public static event Action? Changed;

    public static void Initialize(AppTheme mode)
    {
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Follows Windows only in System mode. The event can arrive off the UI thread, hence
            // the Invoke.
            if (e.Category == UserPreferenceCategory.General && Mode == AppTheme.System)
                Application.Current.Dispatcher.Invoke(() => Apply(ReadSystemIsDark()));
        };
        SetMode(mode);
    }

    public static void SetMode(AppTheme mode)
    {
        Mode = mode;
        Apply(mode switch
        {
            AppTheme.Light => false,
            AppTheme.Dark => true,
            _ => ReadSystemIsDark(),
        });
    }

    // Alterna pelo que está valendo: quem pede claro ou escuro está olhando para um deles.
    public static void Toggle() => SetMode(IsDark ? AppTheme.Light : AppTheme.Dark);

    static void Apply(bool dark)
    {
        // Replaces slot 0, so the token dictionary must be first in the application's
        // MergedDictionaries. Otherwise another dictionary is overwritten, or the index throws if
        // the list is empty.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/Themes/Tokens." + (dark ? "Dark" : "Light") + ".xaml")
        };
        // Set before the title bars and Changed run, because both read IsDark.
        IsDark = dark;
        foreach (Window window in Application.Current.Windows) ApplyTitleBar(window);
        Changed?.Invoke();
    }

    /// <summary>Barra de título do Windows pelo tema vigente.</summary>
    public static void ApplyTitleBar(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // A window not yet shown has no handle. It needs ApplyTitleBar again once its handle
        // exists.
        if (hwnd == IntPtr.Zero) return;
        var value = IsDark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref value, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// A missing value defaults to 1 (light), so the theme is dark only when Windows stores 0.
    /// </summary>
    static bool ReadSystemIsDark()
        => Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is int light && light == 0;
}
