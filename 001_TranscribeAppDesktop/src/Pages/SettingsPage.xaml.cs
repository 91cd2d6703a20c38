/*
 * Backs a settings page with system, recording and account tabs, whose panels are toggled by radio
 * buttons that raise TabChanged with the tab name. The system tab reads Windows microphone consent
 * from the registry, lists input devices and runs a live level meter: a MicrophoneSource callback
 * feeds RMS levels into the shared _level field while an 80 ms DispatcherTimer paints and decays
 * the bar row. The meter runs only while the page is loaded and the system tab is shown, and
 * StartMeter stops any previous source first. Startup, theme, capture options and tags are written
 * to the registry, ThemeService, the settings store or the tag store as soon as the user changes
 * them; theme, startup and tag controls are then rebuilt from what was stored.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using TranscribeApp.Core.Audio;
using TranscribeApp.Core.Data;
using TranscribeApp.Desktop.Controls;
using TranscribeApp.Desktop.Services;

namespace TranscribeApp.Desktop.Pages;

public partial class SettingsPage
{
    /// <summary>
    /// Raised after each tab switch with the button's Tag string, such as "system", "recording" or
    /// "account".
    /// </summary>
    public event Action<string>? TabChanged;
    /// <summary>
    /// Per-user Run key; a string value under it makes Windows launch the app at login.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "Dranomex";
    /// <summary>
    /// Second value name under the Run key, deleted whenever MigrateStartupEntry rewrites the
    /// entry.
    /// </summary>
    const string OldRunValue = "TranscribeApp";
    /// <summary>
    /// Number of rectangles in the meter; ShowLevel scales the level to this count.
    /// </summary>
    const int Bars = 10;

    readonly AppServices _app;
    MicrophoneSource? _meter;
    /// <summary>
    /// Repaints and decays the meter every 80 ms on the UI thread, independent of how often audio
    /// buffers arrive.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _levelTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    /// <summary>
    /// Peak-hold level: raised by the audio callback, multiplied by 0.85 on each repaint, and
    /// zeroed when the meter stops.
    /// </summary>
    float _level;
    /// <summary>
    /// True only while the constructor fills the controls, so selections made by loading are not
    /// written back to settings.
    /// </summary>
    bool _loading;

    public SettingsPage(AppServices app, UIElement account, string tab = "system")
    {
        _app = app;
        InitializeComponent();
        AccountPanel.Content = account;

        // Builds the bars once; ShowLevel only recolors them by index.
        for (var index = 0; index < Bars; index++)
            LevelBars.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 4, Height = 28, RadiusX = 2, RadiusY = 2, Margin = new Thickness(2, 0, 2, 0),
            });
        _levelTimer.Tick += (_, _) => ShowLevel();
        // OnTab needs IsLoaded before starting the meter, so Loaded starts it if the system tab
        // ended up visible, and Unloaded always releases the device.
        Loaded += (_, _) => { if (SystemPanel.Visibility == Visibility.Visible) StartMeter(); };
        Unloaded += (_, _) => StopMeter();

        _loading = true;
        LoadSystem();
        LoadRecording();
        // Cleared before choosing the tab so later edits persist; any tab value other than
        // recording or account opens the system tab.
        _loading = false;
        (tab switch { "recording" => RecordingTab, "account" => AccountTab, _ => SystemTab }).IsChecked = true;
    }

    void OnTab(object sender, RoutedEventArgs e)
    {
        // The null check ignores calls that arrive before the named panels exist.
        if (sender is not System.Windows.Controls.RadioButton radio || radio.Tag is not string tab || SystemPanel is null) return;
        SystemPanel.Visibility = tab == "system" ? Visibility.Visible : Visibility.Collapsed;
        RecordingPanel.Visibility = tab == "recording" ? Visibility.Visible : Visibility.Collapsed;
        AccountPanel.Visibility = tab == "account" ? Visibility.Visible : Visibility.Collapsed;
        // Leaving the system tab stops the meter so the microphone is not held open while its bars
        // are hidden.
        if (tab == "system" && IsLoaded) StartMeter(); else StopMeter();
        TabChanged?.Invoke(tab);
    }

    void LoadSystem()
    {
        var allowed = MicrophoneAllowed();
        MicPermissionGlyph.Text = allowed ? Glyphs.Check : Glyphs.Warning;
        MicPermissionText.Text = allowed ? "Permitido" : "Bloqueado no Windows";
        var tone = allowed ? "Brush.Success" : "Brush.Danger";
        MicPermissionGlyph.SetResourceReference(TextBlock.ForegroundProperty, tone);
        MicPermissionText.SetResourceReference(TextBlock.ForegroundProperty, tone);
        MicPermissionFix.Visibility = allowed ? Visibility.Collapsed : Visibility.Visible;

        var devices = AudioDevices.Microphones();
        var chosen = _app.Settings.Get<string?>(SettingsStore.MicDevice, null);
        MicCombo.ItemsSource = devices;
        // Selects the saved device by Id; when none is saved or it is no longer listed, the first
        // entry is used.
        MicCombo.SelectedItem = devices.FirstOrDefault(m => m.Id == chosen) ?? devices[0];
        StartupSwitch.IsChecked = StartsWithWindows();

        // Rebuilt on every call so the primary style follows the current mode; each click sets the
        // mode and calls LoadSystem again to restyle the buttons.
        ThemeButtons.Children.Clear();
        foreach (var (title, mode) in (ReadOnlySpan<(string, AppTheme)>)
        [
            ("Seguir o Windows", AppTheme.System),
            ("Claro", AppTheme.Light),
            ("Escuro", AppTheme.Dark),
        ])
        {
            var button = new Button { Content = title, Margin = new Thickness(0, 0, 8, 0) };
            button.SetResourceReference(FrameworkElement.StyleProperty,
                ThemeService.Mode == mode ? "Btn.Primary" : "Btn.Secondary");
            button.Click += (_, _) => { ThemeService.SetMode(mode); LoadSystem(); };
            ThemeButtons.Children.Add(button);
        }
    }

    /// <summary>
    /// Allowed only when neither the general microphone consent key nor its NonPackaged subkey is
    /// set to deny.
    /// </summary>
    static bool MicrophoneAllowed()
        => !Denied(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone")
        && !Denied(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged");

    /// <summary>
    /// True when the Value string under the path is Deny, in any case, in either the current-user
    /// or local-machine hive; a missing key or value counts as not denied.
    /// </summary>
    internal static bool Denied(string path)
    {
        using var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path);
        using var machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
        return string.Equals(user?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase)
            || string.Equals(machine?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
    }

    void OnOpenMicPrivacy(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });

    void OnMicChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (MicCombo.SelectedItem is not AudioDevice device) return;
        // Persists the chosen device Id.
        if (!_loading) _app.Settings.Set(SettingsStore.MicDevice, device.Id);
        // Restarts the meter on the newly chosen device, but only while it would be visible.
        if (IsLoaded && SystemPanel.Visibility == Visibility.Visible) StartMeter();
    }

    void StartMeter()
    {
        // Stops first so at most one MicrophoneSource is open; the selected device Id, or null
        // when nothing is selected, is passed to it.
        StopMeter();
        MicProblem.Visibility = Visibility.Collapsed;
        try
        {
            _meter = new MicrophoneSource((MicCombo.SelectedItem as AudioDevice)?.Id);
            _meter.Samples += (samples, count) =>
            {
                // RMS of the buffer: samples 0.1 and -0.1 give sqrt(0.02/2) = 0.1, and Math.Max
                // avoids dividing by zero count. The result replaces _level only when it beats 80
                // percent of the previous value, so peaks fall off gradually.
                double sum = 0;
                for (var index = 0; index < count; index++) sum += samples[index] * samples[index];
                var level = (float)Math.Sqrt(sum / Math.Max(1, count));
                _level = Math.Max(_level * 0.8f, level);
            };
            _meter.Start();
            _levelTimer.Start();
        }
        catch (Exception ex)
        {
            // A failure to open or start the device releases what was created and shows the
            // exception message instead of the meter.
            StopMeter();
            MicProblem.Text = ex.Message;
            MicProblem.Visibility = Visibility.Visible;
        }
        // Paints once at once so the bars match the new state without waiting for a tick.
        ShowLevel();
    }

    void StopMeter()
    {
        _levelTimer.Stop();
        // Clears the field before stopping, and ignores a throwing Stop so Dispose still runs.
        var meter = _meter;
        _meter = null;
        if (meter is not null)
        {
            try { meter.Stop(); } catch (Exception) { }
            meter.Dispose();
        }
        _level = 0;
        ShowLevel();
    }

    void ShowLevel()
    {
        // The level is scaled by 8 and capped at 1, so 0.125 or more lights all 10 bars, and 0.05
        // lights round(0.4 × 10) = 4; each call then decays the level by 15 percent.
        var lit = (int)Math.Round(Math.Min(1f, _level * 8) * Bars);
        for (var i = 0; i < LevelBars.Children.Count; i++)
            ((System.Windows.Shapes.Rectangle)LevelBars.Children[i]).SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                i < lit ? "Brush.Accent" : "Brush.Border");
        _level *= 0.85f;
    }

    /// <summary>Dranomex ainda se chamava TranscribeApp enquanto vivia em bin/Debug:
    /// se sobrou aquela entrada apontando para la, o computador reviveria o
    /// experimento descartado a cada login.</summary>
    public static void MigrateStartupEntry()
    {
        // Registry failures are swallowed, so this migration never throws to its caller.
        try
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // Does nothing when the Run key is missing, the process path is unknown, or the
            // executable sits under a bin folder, so builds run from an output folder never
            // register themselves.
            if (run is null || Environment.ProcessPath is not { } path
                || path.Contains(@"\bin\", StringComparison.OrdinalIgnoreCase)) return;

            // The entry is the quoted executable path; it is rewritten when the old value name
            // exists, or when the current value differs from this string ignoring case, such as a
            // value pointing to a copy in another folder.
            var expected = $"\"{path}\"";
            var legacy = run.GetValue(OldRunValue) is string;
            var stale = run.GetValue(RunValue) is string startup
                && !string.Equals(startup, expected, StringComparison.OrdinalIgnoreCase);
            if (!legacy && !stale) return;

            run.SetValue(RunValue, expected);
            run.DeleteValue(OldRunValue, throwOnMissingValue: false);
        }
        catch (Exception) { }
    }

    static bool StartsWithWindows()
    {
        // Only checks that a string value exists, not where it points.
        using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return run?.GetValue(RunValue) is string;
    }

    void OnStartupToggle(object sender, RoutedEventArgs e)
    {
        // CreateSubKey opens the key or creates it, so writing works even when no Run key exists
        // yet.
        using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (StartupSwitch.IsChecked == true && Environment.ProcessPath is { } path)
            run.SetValue(RunValue, $"\"{path}\"");
        else
            run.DeleteValue(RunValue, throwOnMissingValue: false);
        // Re-reads the registry so the switch shows what was stored, for example off when no
        // process path was available.
        StartupSwitch.IsChecked = StartsWithWindows();
    }

    void OnCopyDiagnostics(object sender, RoutedEventArgs e)
    {
        var devices = AudioDevices.Microphones();
        // The account line falls back from the signed-in email to the backend token account to a
        // no-login label; the microphone list skips the first device entry.
        var lines = new[]
        {
            $"Dranomex {typeof(SettingsPage).Assembly.GetName().Version}",
            $"Windows {Environment.OSVersion.Version}",
            $"Conta: {_app.Account?.Email ?? _app.BackendTokens?.Account ?? "(sem login)"}",
            $"Servidor: {(_app.UsesBackend ? _app.BackendOptions.BaseUrl : "desligado (uso pessoal)")}",
            $"Microfone escolhido: {(MicCombo.SelectedItem as AudioDevice)?.Name}",
            $"Microfones: {string.Join("; ", devices.Skip(1).Select(m => m.Name))}",
            $"Dados: {_app.Paths.Root}",
        };
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
        FeedbackStatus.Text = "Copiado. Cole no e-mail ou na mensagem para o suporte.";
        FeedbackStatus.Visibility = Visibility.Visible;
    }

    void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        var logs = Path.Combine(_app.Paths.Root, "logs");
        // Creates the folder if absent, so Explorer always opens an existing directory.
        Directory.CreateDirectory(logs);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", logs) { UseShellExecute = true });
    }

    // --- Gravação: falantes e reunião -----------------------------------------
    void LoadRecording()
    {
        SpeakersSwitch.IsChecked = _app.Settings.Get<bool>(SettingsStore.SeparateSpeakers, true);
        // On when the capture mode is Meeting, which is also the default when nothing is saved.
        SystemAudioSwitch.IsChecked = _app.Settings.Get<string>(SettingsStore.CaptureMode, CaptureModes.Meeting) == CaptureModes.Meeting;
        MicMutedSwitch.IsChecked = _app.Settings.Get<bool>(SettingsStore.MicMutedByDefault, false);
        // Mute-by-default applies only to meeting capture, so it is disabled otherwise.
        MicMutedSwitch.IsEnabled = SystemAudioSwitch.IsChecked == true;
        LoadTags();
    }

    void OnSpeakersToggle(object sender, RoutedEventArgs e)
        => _app.Settings.Set(SettingsStore.SeparateSpeakers, SpeakersSwitch.IsChecked == true);

    void OnSystemAudioToggle(object sender, RoutedEventArgs e)
    {
        var meeting = SystemAudioSwitch.IsChecked == true;
        _app.Settings.Set(SettingsStore.CaptureMode, meeting ? CaptureModes.Meeting : CaptureModes.Microphone);
        // Turning meeting capture off also clears and persists mute-by-default, so a disabled
        // setting cannot stay on.
        if (!meeting) { _app.Settings.Set(SettingsStore.MicMutedByDefault, false); MicMutedSwitch.IsChecked = false; }
        MicMutedSwitch.IsEnabled = meeting;
    }

    void OnMicMutedToggle(object sender, RoutedEventArgs e)
        => _app.Settings.Set(SettingsStore.MicMutedByDefault, MicMutedSwitch.IsChecked == true);

    void LoadTags()
    {
        // Rebuilds every chip from the tag store; each add or delete calls LoadTags again instead
        // of editing the panel in place.
        TagChips.Children.Clear();
        foreach (var tag in _app.Tags.List())
        {
            var remove = new Button
            {
                Content = Glyphs.Delete,
                Cursor = Cursors.Hand, ToolTip = $"Apagar a tag {tag.Name}",
                Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(0),
                FontSize = 11, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
            };
            remove.SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "Font.Icons");
            remove.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Brush.AccentText");
            AutomationProperties.SetName(remove, $"Apagar a tag {tag.Name}");
            var id = tag.Id;
            // Each handler deletes the tag of its own chip, then rebuilds.
            remove.Click += (_, _) => { _app.Tags.Delete(id); LoadTags(); };

            var name = new TextBlock { Text = tag.Name, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.ForegroundProperty, "Brush.AccentText");
            var chip = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 5, 10, 5),
                Margin = new Thickness(0, 0, 10, 8),
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children =
                    {
                        name,
                        remove,
                    },
                },
            };
            chip.SetResourceReference(Border.BackgroundProperty, "Brush.AccentSubtle");
            TagChips.Children.Add(chip);
        }

        // Última da linha: vira uma caixa de texto onde digitar.
        var add = new Button
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(14, 5, 14, 5),
        };
        add.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Btn.Ghost");
        add.Content = new TextBlock { Text = "+ Adicionar tag" };
        // Clicking swaps the add button for a text box at the same position in the panel.
        add.Click += (_, _) =>
        {
            var box = new System.Windows.Controls.TextBox { Width = 180, Margin = new Thickness(0, 0, 0, 8), Tag = "Nome da tag" };
            box.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Input");
            AutomationProperties.SetName(box, "Nome da nova tag");
            // Enter adds the text and Escape discards it; both rebuild the panel, which removes
            // the box.
            box.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter) { _app.Tags.Add(box.Text); LoadTags(); }
                else if (e.Key == System.Windows.Input.Key.Escape) LoadTags();
            };
            // Leaving the box adds its text only when it is not blank, then rebuilds.
            box.LostFocus += (_, _) =>
            {
                if (box.Text.Trim().Length > 0) _app.Tags.Add(box.Text);
                LoadTags();
            };
            var index = TagChips.Children.IndexOf(add);
            TagChips.Children[index] = box;
            box.Focus();
        };
        // Added last so it stays at the end of the chip row.
        TagChips.Children.Add(add);
    }
}
