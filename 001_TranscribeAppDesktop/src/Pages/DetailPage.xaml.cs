/*
 * Code-behind for the recording detail view, connecting the XAML controls to a DetailViewModel and
 * its audio player. The constructor binds the view model, adds Escape and F2 shortcuts, links
 * player-bar events to the player and scrolls the transcript whenever the active part changes.
 * Unloading drops the theme subscription and disposes the player. Most handlers forward to the
 * view model. Rename and speaker edits first switch the view model into edit mode, then focus
 * their text box on a later dispatcher pass.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TranscribeApp.Desktop.Controls;
using TranscribeApp.Desktop.Services;
using TranscribeApp.Desktop.ViewModels;

namespace TranscribeApp.Desktop.Pages;

/// <summary>Detail view of a recording: tabs, transcript with audio playback,
/// rename, speaker names, questions and delete.</summary>
public partial class DetailPage : UserControl
{
    private readonly DetailViewModel _vm;
    public DetailViewModel ViewModel => _vm;

    /// <summary>
    /// Raised by Escape, by the back button and after a confirmed delete.
    /// </summary>
    public event Action? Back;

    public DetailPage(DetailViewModel vm)
    {
        InitializeComponent();
        // The field and the DataContext are set together, so bindings and handlers see the same
        // view model.
        DataContext = _vm = vm;
        InputBindings.Add(new KeyBinding(new RelayCommand(() => Back?.Invoke()), Key.Escape, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(new RelayCommand(BeginRename), Key.F2, ModifierKeys.None));
        ThemeService.Changed += _vm.Reload;
        Unloaded += (_, _) =>
        {
            // Removing the handler on unload stops the theme service from reloading a view model
            // whose page is gone.
            ThemeService.Changed -= _vm.Reload;
            _vm.Player.Dispose();
        };
        // Wire the player bar to the player.
        PlayerBar.PlayToggled += _vm.Player.Toggle;
        PlayerBar.SeekRequested += _vm.Player.Seek;
        PlayerBar.SkipRequested += _vm.Player.Skip;
        PlayerBar.ReplayRequested += _vm.Player.ReplayCurrent;
        // Only ActivePartId changes move the view, so other player updates do not cause scrolling.
        _vm.Player.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AudioPlayback.ActivePartId))
            {
                ScrollToActive();
            }
        };
        // PreviewKeyDown tunnels, so the page sees these keys before focused child controls such
        // as buttons act on Space.
        PreviewKeyDown += OnPlayerKey;
    }

    /// <summary>Clicking highlighted text jumps playback to that part.</summary>
    private void OnPartClicked(object? sender, PartClickedEventArgs e) => _vm.Player.PlayPart(e.PartId);

    /// <summary>Global shortcuts while the transcript tab is shown:
    /// Space play/pause, arrows skip, R replay. Ignored while typing in a
    /// field so the question box, speaker renames etc. keep their keys.</summary>
    private void OnPlayerKey(object sender, KeyEventArgs e)
    {
        // Text boxes and modified keys are skipped so that typing spaces, arrows or R in a field
        // is not taken as a player command.
        if (!_vm.HasAudio || !_vm.IsTranscriptTab || e.OriginalSource is TextBox
            || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Space:
                _vm.Player.Toggle();
                break;
            case Key.Left:
                _vm.Player.Skip(-5);
                break;
            case Key.Right:
                _vm.Player.Skip(5);
                break;
            case Key.R:
                _vm.Player.ReplayCurrent();
                break;
            default:
                // Other keys return without setting Handled, so they keep their normal routing.
                return;
        }

        e.Handled = true;
    }

    /// <summary>Bring the part currently being spoken into view.</summary>
    private void ScrollToActive()
    {
        var id = _vm.Player.ActivePartId;
        if (id is null)
        {
            return;
        }
        // Parts may be null, and comparing with true counts that as no match. The found segment is
        // the one whose parts include the active id.
        var item = _vm.Segments.FirstOrDefault(s => s.Parts?.Any(p => p.Id == id) == true);
        // ContainerFromItem gives null for rows that have no generated container, and then no
        // scroll happens.
        if (item is not null && TranscriptList.ItemContainerGenerator.ContainerFromItem(item)
            is FrameworkElement row)
        {
            row.BringIntoView();
        }
    }

    public void SelectTab(string tag)
    {
        foreach (var rb in Tabs.Children.OfType<RadioButton>())
        {
            // Each RadioButton in Tabs must carry a string or null Tag, or this cast throws.
            if ((string)rb.Tag == tag)
            {
                rb.IsChecked = true;
            }
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => Back?.Invoke();

    private void OnTab(object sender, RoutedEventArgs e)
    {
        // _vm is only assigned after InitializeComponent, so a tab checked while the XAML loads
        // would find it null.
        if (_vm is null)
        {
            return;
        }
        _vm.SelectedTab = (string)((FrameworkElement)sender).Tag!;
    }

    private void OnRetry(object sender, RoutedEventArgs e) => _vm.Retry();

    private void OnGenerate(object? sender, EventArgs e) => _vm.Generate();

    private void OnAsk(object sender, RoutedEventArgs e) => _vm.Ask();

    private void OnQuestionKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _vm.Ask();
            e.Handled = true;
        }
    }

    private void OnRename(object sender, RoutedEventArgs e) => BeginRename();

    private void BeginRename()
    {
        _vm.BeginRename();
        // Deferred to Input priority so that TitleBox is focused after the edit-mode change has
        // been applied to the layout.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            TitleBox.Focus();
            TitleBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnRenameCommit(object sender, RoutedEventArgs e) => _vm.CommitRename();

    private void OnTitleKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _vm.CommitRename();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape only leaves edit mode and does not call CommitRename.
            _vm.IsEditingTitle = false;
            e.Handled = true;
        }
    }

    private void OnSpeakerClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SpeakerItem sp })
        {
            _vm.BeginSpeakerEdit(sp);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SpeakerBox.Focus();
                SpeakerBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void OnSpeakerCommit(object sender, RoutedEventArgs e) => _vm.CommitSpeakerEdit();

    private void OnSpeakerCancel(object sender, RoutedEventArgs e) => _vm.CancelSpeakerEdit();

    private void OnSpeakerKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _vm.CommitSpeakerEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _vm.CancelSpeakerEdit();
            e.Handled = true;
        }
    }

    private void OnDeleteAsk(object sender, RoutedEventArgs e) => _vm.IsConfirmingDelete = true;

    private void OnDeleteCancel(object sender, RoutedEventArgs e) => _vm.IsConfirmingDelete = false;

    private void OnDeleteConfirm(object sender, RoutedEventArgs e)
    {
        _vm.Delete();
        // Back is raised right after Delete, so listeners can leave the page once the recording is
        // removed.
        Back?.Invoke();
    }
}
