using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TranscribeApp.Desktop.ViewModels;

namespace TranscribeApp.Desktop.Pages;

public partial class TranslatorPage : UserControl
{
    private readonly TranslatorViewModel _vm;

    public event Action<string>? OpenRecording;

    public TranslatorPage(TranslatorViewModel vm)
    {
        InitializeComponent();
        // The page keeps its own reference because the view model's events and methods are used
        // from code-behind, independent of later DataContext changes.
        DataContext = _vm = vm;

        // Follow the conversation as it grows.
        _vm.BoxA.CollectionChanged += OnLiveChanged;
        _vm.BoxB.CollectionChanged += OnLiveChanged;
        // Called once by hand so both panels start at their newest line when the page opens with
        // lines already present; the handler ignores both arguments, so null is fine here.
        OnLiveChanged(null, null!);

        // Ctrl+R — start or stop recording while the page has focus.
        InputBindings.Add(new KeyBinding(
            new RelayCommand(async () => await _vm.ToggleRecordAsync()),
            Key.R, ModifierKeys.Control));

        // Ctrl+F — focus the search box.
        InputBindings.Add(new KeyBinding(
            new RelayCommand(() => SearchBox.Focus()),
            Key.F, ModifierKeys.Control));
    }

    private async void OnRecordClick(object sender, RoutedEventArgs e) => await _vm.ToggleRecordAsync();
    private async void OnSignIn(object sender, RoutedEventArgs e) => await _vm.SignInAsync();

    private void OnDismissError(object? sender, EventArgs e) => _vm.DismissError();

    private void OnSwap(object sender, RoutedEventArgs e) => _vm.SwapPair();

    /// <summary>
    /// Saves with an empty name.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs e) => await _vm.SaveAsync("");

    private void OnDiscard(object sender, RoutedEventArgs e)
        => DiscardPopup.IsOpen = true;
    private void OnDiscardCancel(object sender, RoutedEventArgs e)
        => DiscardPopup.IsOpen = false;
    private async void OnDiscardConfirm(object sender, RoutedEventArgs e)
    {
        // Closed before awaiting, so the confirmation is gone while the discard runs and a second
        // click can't confirm it again.
        DiscardPopup.IsOpen = false;
        await _vm.DiscardAsync();
    }

    // The text-size menu's three sizes.
    private void OnSmallText(object sender, RoutedEventArgs e) => _vm.TextSize = CaptureViewModel.SmallTextSize;
    /// <summary>
    /// Sizes are font sizes in device-independent units, bound to both panels through TextSize.
    /// </summary>
    private void OnDefaultText(object sender, RoutedEventArgs e) => _vm.TextSize = CaptureViewModel.DefaultTextSize;
    private void OnLargeText(object sender, RoutedEventArgs e) => _vm.TextSize = CaptureViewModel.LargeTextSize;

    /// <summary>
    /// The open popup's child and the button that opens it, or null when
    /// neither the Discard nor the Options popup is open.
    /// </summary>
    public (FrameworkElement Child, FrameworkElement Anchor)? OpenPanel
        => DiscardPopup.IsOpen && DiscardPopup.Child is FrameworkElement discardChild
            ? (discardChild, DiscardButton)
            : OptionsPopup.IsOpen && OptionsPopup.Child is FrameworkElement optionsChild
                ? (optionsChild, OptionsButton)
                : null;

    /// <summary>Opens the Translator page's Options popup programmatically.</summary>
    public void OpenOptions()
    {
        // Checking the toggle opens the popup through its IsOpen binding, so the button and popup
        // never disagree.
        OptionsButton.IsChecked = true;
    }

    /// <summary>Opens the Translator page's Discard popup programmatically.</summary>
    public void OpenDiscard()
    {
        DiscardPopup.IsOpen = true;
    }

    // Keep the popup's own toggle button in step when the popup closes some
    // other way, e.g. a click outside it — otherwise re-clicking the button
    // would try to open an already-open popup instead of closing it.
    private void OnOptionsClosed(object? sender, EventArgs e)
    {
        OptionsButton.IsChecked = false;
    }

    /// <summary>
    /// Rows pass themselves as sender; the recording id comes from the row's RecordingRowItem, and
    /// nothing happens when no one listens to OpenRecording.
    /// </summary>
    private void OnOpenRecording(object? sender, EventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecordingRowItem row } &&
            OpenRecording is not null)
            OpenRecording(row.Id);
    }

    private void OnDeleteRecording(object? sender, EventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecordingRowItem row })
            _vm.Delete(row.Id);
    }

    private void OnRetryRecording(object? sender, EventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecordingRowItem row })
            _vm.Retry(row.Id);
    }

    /// <summary>
    /// Scrolls both boxes to their newest line.
    /// </summary>
    private void OnLiveChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Both panels are scrolled on any change to either collection, so each stays pinned to its
        // newest line even when only the other grew.
        BoxAScroll.ScrollToEnd();
        BoxBScroll.ScrollToEnd();
    }
}
