using System.Windows;
using System.Windows.Controls;

namespace TranscribeApp.Desktop.Controls;

/// <summary>
/// The shared save-and-discard strip — a title field beside Continue, Save and a
/// discard link, plus the in-place discard confirmation. Whatever holds the bar
/// sets Elapsed and calls Reset once the recording is finished or gone.
/// </summary>
public partial class SaveBar : UserControl
{
    /// <summary>
    /// Both properties share one redraw, so the confirmation text always quotes the current elapsed
    /// time, such as "Descartar 1:05 de áudio?".
    /// </summary>
    public static readonly DependencyProperty ElapsedProperty = DependencyProperty.Register(
        nameof(Elapsed), typeof(string), typeof(SaveBar),
        new PropertyMetadata("0:00", (d, _) => ((SaveBar)d).Update()));
    public static readonly DependencyProperty IsConfirmingDiscardProperty = DependencyProperty.Register(
        nameof(IsConfirmingDiscard), typeof(bool), typeof(SaveBar),
        new PropertyMetadata(false, (d, _) => ((SaveBar)d).Update()));

    /// <summary>
    /// A null Elapsed reads as an empty string, so the confirmation then says "Descartar  de
    /// áudio?".
    /// </summary>
    public string Elapsed { get => (string)(GetValue(ElapsedProperty) ?? ""); set => SetValue(ElapsedProperty, value); }
    public bool IsConfirmingDiscard { get => (bool)GetValue(IsConfirmingDiscardProperty); set => SetValue(IsConfirmingDiscardProperty, value); }

    public event Action? ContinueRequested;
    /// <summary>The title may be empty.</summary>
    public event Action<string>? SaveRequested;
    public event Action? DiscardConfirmed;

    public SaveBar()
    {
        InitializeComponent();
        // This runs on load so the default "0:00" appears even when Elapsed is never set.
        Loaded += (_, _) => Update();
    }

    /// <summary>Clear the title and drop back to the normal strip. Call when the bar's
    /// recording is finished or gone — stale save state must not survive.</summary>
    public void Reset()
    {
        TitleBox.Text = "";
        // Setting the property triggers Update, which brings back the normal strip.
        IsConfirmingDiscard = false;
    }

    private void OnContinueClick(object sender, RoutedEventArgs e) => ContinueRequested?.Invoke();
    /// <summary>
    /// The raw text is passed on untrimmed, including whitespace-only titles.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e) => SaveRequested?.Invoke(TitleBox.Text);
    private void OnDiscardConfirmed(object sender, RoutedEventArgs e) => DiscardConfirmed?.Invoke();
    /// <summary>
    /// Discarding takes two steps: this only shows the confirmation, and DiscardConfirmed is raised
    /// from the confirmation's own button.
    /// </summary>
    private void OnDiscardClick(object sender, RoutedEventArgs e) => IsConfirmingDiscard = true;
    private void OnCancelClick(object sender, RoutedEventArgs e) => IsConfirmingDiscard = false;

    private void Update()
    {
        ElapsedText.Text = Elapsed;
        ConfirmText.Text = "Descartar " + Elapsed + " de áudio? Não dá para desfazer.";
        Normal.Visibility = IsConfirmingDiscard ? Visibility.Collapsed : Visibility.Visible;
        Confirm.Visibility = IsConfirmingDiscard ? Visibility.Visible : Visibility.Collapsed;
    }
}
