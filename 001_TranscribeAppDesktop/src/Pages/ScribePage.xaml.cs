using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TranscribeApp.Desktop.ViewModels;

namespace TranscribeApp.Desktop.Pages;

/// <summary>
/// Scribe page — record, follow the live transcript, save or discard it,
/// and open, retry or delete recordings.
/// </summary>
public partial class ScribePage : UserControl
{
    private readonly ScribeViewModel _vm;

    public ScribePage(ScribeViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _vm.LiveLines.CollectionChanged += OnLiveChanged;
        // Run once at construction so lines already present are scrolled to; the handler never
        // reads its arguments, so null is passed.
        OnLiveChanged(null, null!);
        // Global shortcuts: Ctrl+R record, Ctrl+F search.
        InputBindings.Add(new KeyBinding(new RelayCommand(async () => await _vm.ToggleRecordAsync()), Key.R, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(() => SearchBox.Focus()), Key.F, ModifierKeys.Control));
    }

    /// <summary>Raised when a recording row is clicked.</summary>
    public event Action<string>? OpenRecording;

    private async void OnRecordClick(object sender, RoutedEventArgs e) => await _vm.ToggleRecordAsync();

    /// <summary>
    /// An empty title is passed, leaving naming to SaveAsync.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs e) => await _vm.SaveAsync("");

    private void OnDiscard(object sender, RoutedEventArgs e) => DiscardPopup.IsOpen = true;

    private void OnContinue(object sender, RoutedEventArgs e) => _vm.Continue();

    private void OnDiscardCancel(object sender, RoutedEventArgs e) => DiscardPopup.IsOpen = false;

    private async void OnDiscardConfirm(object sender, RoutedEventArgs e)
    {
        // The popup is closed before awaiting so it doesn't stay open while the discard runs.
        DiscardPopup.IsOpen = false;
        await _vm.DiscardAsync();
    }

    // Text size presets.
    private void OnSmallText(object sender, RoutedEventArgs e) => _vm.TextSize = CaptureViewModel.SmallTextSize;
    /// <summary>
    /// Sizes are in WPF device-independent units: 16 small, 20 default, 26 large.
    /// </summary>
    private void OnDefaultText(object sender, RoutedEventArgs e) => _vm.TextSize = CaptureViewModel.DefaultTextSize;
    private void OnLargeText(object sender, RoutedEventArgs e) => _vm.TextSize = CaptureViewModel.LargeTextSize;

    /// <summary>Popup closed by a click outside it — release the pill's
    /// pressed state so it doesn't stay latched.</summary>
    private void OnOptionsClosed(object? sender, EventArgs e) => OptionsButton.IsChecked = false;

    /// <summary>Open the options popup.</summary>
    public void OpenOptions() => OptionsButton.IsChecked = true;

    /// <summary>The open popup's panel and the button it hangs from, or null; the window's screenshot draws it.</summary>
    public (FrameworkElement Panel, FrameworkElement Anchor)? OpenPanel =>
        DiscardPopup.IsOpen && DiscardPopup.Child is FrameworkElement d ? (d, DiscardButton)
        : OptionsPopup.IsOpen && OptionsPopup.Child is FrameworkElement o ? (o, OptionsButton)
        : null;

    /// <summary>Open the discard popup.</summary>
    public void OpenDiscard() => DiscardPopup.IsOpen = true;

    private void OnDismissError(object? sender, EventArgs e) => _vm.DismissError();

    private async void OnSignIn(object sender, RoutedEventArgs e) => await _vm.SignInAsync();

    private void OnOpenRecording(object? sender, EventArgs e)
    {
        // The clicked element's DataContext is the row item; other senders are ignored.
        if (sender is FrameworkElement { DataContext: RecordingRowItem row })
        {
            OpenRecording?.Invoke(row.Id);
        }
    }

    private void OnDeleteRecording(object? sender, EventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecordingRowItem row })
        {
            _vm.Delete(row.Id);
        }
    }

    private void OnRetryRecording(object? sender, EventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecordingRowItem row })
        {
            _vm.Retry(row.Id);
        }
    }

    // Keep the live transcript pinned to the newest line.
    private void OnLiveChanged(object? sender, NotifyCollectionChangedEventArgs e) => LiveScroll.ScrollToEnd();
}
