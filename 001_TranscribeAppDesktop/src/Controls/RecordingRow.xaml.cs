using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace TranscribeApp.Desktop.Controls;

/// <summary>
/// One line of the recordings list — kind, title and a one-line preview on top,
/// date · duration and tags beneath. Processing and failed recordings show their
/// state on the right.
/// A small "..." button on the right opens a simple, non-native flyout menu
/// with a single Delete action and an inline confirmation.
/// </summary>
public partial class RecordingRow : UserControl
{
    /// <summary>
    /// Every property shares this callback, so any change redraws the whole row from all current
    /// values; Update has no per-property path.
    /// </summary>
    private static readonly PropertyChangedCallback Changed = (d, _) => ((RecordingRow)d).Update();

    public static readonly DependencyProperty TimeProperty = Register(nameof(Time));
    public static readonly DependencyProperty TitleProperty = Register(nameof(Title));
    public static readonly DependencyProperty PreviewProperty = Register(nameof(Preview));
    public static readonly DependencyProperty TagsProperty = Register(nameof(Tags));
    public static readonly DependencyProperty DurationProperty = Register(nameof(Duration));
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(RecordingStatus), typeof(RecordingRow),
            new PropertyMetadata(RecordingStatus.Ready, Changed));
    public static readonly DependencyProperty IsTranslationProperty =
        DependencyProperty.Register(nameof(IsTranslation), typeof(bool), typeof(RecordingRow),
            new PropertyMetadata(false, Changed));

    public string Time { get => (string)(GetValue(TimeProperty) ?? ""); set => SetValue(TimeProperty, value); }
    public string Title { get => (string)(GetValue(TitleProperty) ?? ""); set => SetValue(TitleProperty, value); }
    public string Preview { get => (string)(GetValue(PreviewProperty) ?? ""); set => SetValue(PreviewProperty, value); }
    public string Tags { get => (string)(GetValue(TagsProperty) ?? ""); set => SetValue(TagsProperty, value); }
    public RecordingStatus Status { get => (RecordingStatus)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }
    public bool IsTranslation { get => (bool)GetValue(IsTranslationProperty); set => SetValue(IsTranslationProperty, value); }
    public string Duration { get => (string)(GetValue(DurationProperty) ?? ""); set => SetValue(DurationProperty, value); }

    public event EventHandler? OpenRequested;
    public event EventHandler? RetryRequested;
    public event EventHandler? DeleteRequested;

    public RecordingRow()
    {
        InitializeComponent();
        // Update also runs on load, because a row whose properties all keep their defaults never
        // raises Changed and would otherwise show no glyph or accessible name.
        Loaded += (_, _) => Update();
    }

    private static DependencyProperty Register(string name) =>
        DependencyProperty.Register(name, typeof(string), typeof(RecordingRow),
            new PropertyMetadata("", Changed));

    private void Update()
    {
        KindGlyph.Text = IsTranslation ? "\uE8C1" : "\uE8A5";
        ToolTip = Time;
        TitleText.Text = Title.Length == 0 ? "Sem título" : Title;
        TitleText.ToolTip = Title;
        // The duration, its clock glyph and the bullet appear only together with a duration. The
        // bullet also needs a preview, so "3:20" with preview "Olá" reads "🕒 3:20  •  Olá".
        DurationRun.Text = Duration.Length > 0 ? " " + Duration : "";
        ClockGlyph.Text = Duration.Length > 0 ? "\uE823" : ""; // Clock
        Separator.Text = Duration.Length > 0 && Preview.Length > 0 ? "  •  " : "";
        PreviewRun.Text = Preview;
        // Entries are trimmed and empties dropped, so "a, ,b," gives the two tags "a" and "b".
        TagList.ItemsSource = Tags.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // This checks the raw string, not the split result, so a value such as " , " keeps the
        // list visible with no tags in it.
        TagList.Visibility = Tags.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Processing.Visibility = Status == RecordingStatus.Processing ? Visibility.Visible : Visibility.Collapsed;
        Failed.Visibility = Status == RecordingStatus.Failed ? Visibility.Visible : Visibility.Collapsed;
        var stateText = Status switch
        {
            RecordingStatus.Processing => ", processando",
            RecordingStatus.Failed => ", falhou",
            _ => ""
        };
        // The accessible name uses the displayed title, so an untitled row is announced with the
        // placeholder, e.g. "Sem título, 10:05, falhou".
        AutomationProperties.SetName(this, TitleText.Text + ", " + Time + stateText);
    }

    private void OnOpen(object sender, MouseButtonEventArgs e)
    {
        // The Menu.Child check uses the null-forgiving operator, so the popup must always have
        // content.
        if (e.OriginalSource is DependencyObject source)
        {
            // Ignore clicks on the more-button and while the flyout menu is open
            // — only the flyout's own items act
            if (MoreButton.IsAncestorOf(source)
                || Menu.Child!.IsAncestorOf(source)
                || Menu.IsOpen)
                return;
        }
        // Clicks on the retry button never reach this point, because OnRetry marks the event
        // handled.
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    // --- Delete confirmation ---------------------------------------------

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // Collapse the plain item stack and show the confirmation row in place.
        MenuItems.Visibility = Visibility.Collapsed;
        // Unchecking MoreButton closes the popup through the two-way IsOpen binding, and
        // OnMenuClosed then restores the plain item stack.
        ConfirmDelete.Visibility = Visibility.Visible;
    }

    private void OnDeleteCancel(object sender, RoutedEventArgs e)
    {
        // Cancel only closes the popup; OnMenuClosed resets the confirmation state.
        MoreButton.IsChecked = false; // close the flyout
    }

    private void OnDeleteConfirm(object sender, RoutedEventArgs e)
    {
        // The popup is closed before the event is raised, so a handler that removes this row does
        // not leave its flyout open.
        MoreButton.IsChecked = false; // close the flyout
        DeleteRequested?.Invoke(this, EventArgs.Empty);
    }

    // Reset the flyout each time it closes so it always opens in the plain
    // menu state.
    private void OnMenuClosed(object? sender, EventArgs e)
    {
        // StaysOpen is false, so a click outside closes the popup without touching the toggle.
        // Unchecking here keeps the next press of the button from closing a popup that is already
        // closed.
        MoreButton.IsChecked = false;
        MenuItems.Visibility = Visibility.Visible;
        ConfirmDelete.Visibility = Visibility.Collapsed;
    }

    private void OnRetry(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // keep the row from opening
        RetryRequested?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter opens the row wherever focus sits inside it, including on the more-button or
            // the retry button.
            OpenRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
}
