/*
 * A WPF user control that draws one transcript segment: a speaker header, a body and an optional
 * translation. Most property changes go through one callback into Update, which recomputes every
 * visual from the current values. A change to Parts rebuilds the body as inline runs and records
 * the playable ones in a map. A change to ActivePartId only re-tints those runs. Hover state is
 * kept in a field that Update reads to decide the translation blur. Clicks on playable runs leave
 * the control as a bubbling PartClicked routed event that carries the part id.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TranscribeApp.Desktop.Controls;

/// <summary>One unit of a segment's transcript. Playable parts can be clicked.</summary>
public sealed record TextPart(string Id, string Text, bool Playable);

/// <summary>Raised when a playable part is clicked.</summary>
public sealed class PartClickedEventArgs(RoutedEvent e, object source, string partId) : RoutedEventArgs(e, source)
{
    /// <summary>
    /// Copied from the TextPart.Id that BuildParts captured when it wired the clicked run.
    /// </summary>
    public string PartId { get; } = partId;
}

public partial class TranscriptSegmentView : UserControl
{
    /// <summary>
    /// All string properties, plus SpeakerIndex, Kind, IsPlaying and HideTranslation, share this
    /// callback, so any one of them changing triggers a full Update rather than a targeted patch.
    /// </summary>
    private static readonly PropertyChangedCallback Changed =
        (d, _) => ((TranscriptSegmentView)d).Update();

    public static readonly DependencyProperty SpeakerProperty = Register("Speaker", "");
    /// <summary>
    /// The default of 1 selects the first speaker brush; see the index arithmetic in Update.
    /// </summary>
    public static readonly DependencyProperty SpeakerIndexProperty =
        DependencyProperty.Register(nameof(SpeakerIndex), typeof(int), typeof(TranscriptSegmentView),
            new PropertyMetadata(1, Changed));
    public static readonly DependencyProperty TimeProperty = Register("Time", "");
    public static readonly DependencyProperty LanguageLabelProperty = Register("LanguageLabel", "");
    public static readonly DependencyProperty TextProperty = Register("Text", "");
    public static readonly DependencyProperty TranslationLanguageProperty = Register("TranslationLanguage", "");
    public static readonly DependencyProperty TranslationProperty = Register("Translation", "");
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(SegmentKind), typeof(TranscriptSegmentView),
            new PropertyMetadata(SegmentKind.Final, Changed));
    public static readonly DependencyProperty IsPlayingProperty =
        DependencyProperty.Register(nameof(IsPlaying), typeof(bool), typeof(TranscriptSegmentView),
            new PropertyMetadata(false, Changed));
    public static readonly DependencyProperty HideTranslationProperty =
        DependencyProperty.Register(nameof(HideTranslation), typeof(bool), typeof(TranscriptSegmentView),
            new PropertyMetadata(false, Changed));

    /// <summary>The body's parts in reading order. Null, empty or none playable means the body is plain text.</summary>
    public static readonly DependencyProperty PartsProperty =
        DependencyProperty.Register(nameof(Parts), typeof(IReadOnlyList<TextPart>), typeof(TranscriptSegmentView),
            new PropertyMetadata(null, (d, _) => ((TranscriptSegmentView)d).BuildParts()));

    /// <summary>The id of the part currently sounding.</summary>
    public static readonly DependencyProperty ActivePartIdProperty =
        DependencyProperty.Register(nameof(ActivePartId), typeof(string), typeof(TranscriptSegmentView),
            new PropertyMetadata(null, (d, _) => ((TranscriptSegmentView)d).HighlightParts()));

    /// <summary>
    /// Bubbling lets a container above many segments handle clicks with a single handler.
    /// </summary>
    public static readonly RoutedEvent PartClickedEvent =
        EventManager.RegisterRoutedEvent(nameof(PartClicked), RoutingStrategy.Bubble,
            typeof(EventHandler<PartClickedEventArgs>), typeof(TranscriptSegmentView));

    /// <summary>
    /// The callback fires only when a different value is assigned, so editing the same list
    /// instance in place does not rebuild the runs; assign a new list instead.
    /// </summary>
    public IReadOnlyList<TextPart> Parts
    {
        get => (IReadOnlyList<TextPart>)GetValue(PartsProperty);
        set => SetValue(PartsProperty, value);
    }

    /// <summary>
    /// Null means no part is active. An id with no matching playable run leaves every run untinted
    /// and does not show the play glyph.
    /// </summary>
    public string? ActivePartId
    {
        get => (string?)GetValue(ActivePartIdProperty);
        set => SetValue(ActivePartIdProperty, value);
    }

    /// <summary>Fires when the user clicks a playable part.</summary>
    public event EventHandler<PartClickedEventArgs> PartClicked
    {
        add => AddHandler(PartClickedEvent, value);
        remove => RemoveHandler(PartClickedEvent, value);
    }

    public string Speaker
    {
        // The null fallback to "" lets Update test Length without a null check, even when a
        // binding pushes null.
        get => (string?)GetValue(SpeakerProperty) ?? "";
        set => SetValue(SpeakerProperty, value);
    }

    public int SpeakerIndex
    {
        get => (int)GetValue(SpeakerIndexProperty);
        set => SetValue(SpeakerIndexProperty, value);
    }

    public string Time
    {
        get => (string?)GetValue(TimeProperty) ?? "";
        set => SetValue(TimeProperty, value);
    }

    public string LanguageLabel
    {
        get => (string?)GetValue(LanguageLabelProperty) ?? "";
        set => SetValue(LanguageLabelProperty, value);
    }

    public string Text
    {
        get => (string?)GetValue(TextProperty) ?? "";
        set => SetValue(TextProperty, value);
    }

    public string TranslationLanguage
    {
        get => (string?)GetValue(TranslationLanguageProperty) ?? "";
        set => SetValue(TranslationLanguageProperty, value);
    }

    public string Translation
    {
        get => (string?)GetValue(TranslationProperty) ?? "";
        set => SetValue(TranslationProperty, value);
    }

    public SegmentKind Kind
    {
        get => (SegmentKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public bool IsPlaying
    {
        get => (bool)GetValue(IsPlayingProperty);
        set => SetValue(IsPlayingProperty, value);
    }

    /// <summary>Blurs the translation until the pointer is over the segment.</summary>
    public bool HideTranslation
    {
        get => (bool)GetValue(HideTranslationProperty);
        set => SetValue(HideTranslationProperty, value);
    }

    /// <summary>
    /// Maps ids to runs for playable parts only. BuildParts empties and refills it, and Update
    /// treats an empty map as meaning the body is plain text. If two playable parts share an id,
    /// the later run replaces the earlier one, so only the later one gets the active tint.
    /// </summary>
    private readonly Dictionary<string, Run> _runs = new();
    private bool _hover;

    // One frozen effect shared by every view, and by the Traduzir page's LiveTranscriptView.
    internal static readonly BlurEffect Blur = Frozen(new BlurEffect { Radius = 7 });

    public TranscriptSegmentView()
    {
        InitializeComponent();

        // Running both passes on load brings the view in line with whatever values were set before
        // it appeared.
        Loaded += (_, _) =>
        {
            Update();
            BuildParts();
        };

        // Hover changes go through a full Update, because that is where the translation blur is
        // decided.
        MouseEnter += (_, _) =>
        {
            _hover = true;
            Update();
        };
        MouseLeave += (_, _) =>
        {
            _hover = false;
            Update();
        };
    }

    // ---- Text parts -------------------------------------------------------------------------------------

    /// <summary>Lays the body out as a sequence of inline runs, one per part. Parts that aren't playable render as plain
    /// text with no hit test; playable runs are clickable.</summary>
    private void BuildParts()
    {
        // Cleared first so that ids from a previous Parts list can no longer be tinted or counted
        // as active.
        _runs.Clear();
        var parts = Parts;

        // No parts, or none playable: show the plain text.
        if (parts == null || parts.Count == 0 || !parts.Any(p => p.Playable))
        {
            BodyText.Text = Text;
            HighlightParts();
            return;
        }

        BodyText.Inlines.Clear();
        foreach (var part in parts)
        {
            // Spaces go only between parts, so "Olá" and "tudo bem" render as "Olá tudo bem", with
            // no leading space.
            if (BodyText.Inlines.Count > 0)
                BodyText.Inlines.Add(new Run(" "));

            var run = new Run(part.Text);
            if (part.Playable)
            {
                var id = part.Id;
                run.Cursor = Cursors.Hand;
                run.ToolTip = "Ouvir esta frase";
                // A hover tint that steps aside for the active one, so the two never compete.
                run.MouseEnter += (_, _) =>
                {
                    // Hovering the active run leaves its accent wash in place instead of replacing
                    // it with the hover brush.
                    if (id != ActivePartId)
                        run.SetResourceReference(TextElement.BackgroundProperty, "Brush.ControlHover");
                };
                // Leaving the run restores every tint, which clears the hover brush and reapplies
                // the active one.
                run.MouseLeave += (_, _) => HighlightParts();
                run.MouseLeftButtonUp += (_, e) =>
                {
                    // Marking the mouse-up handled stops it from bubbling on as a plain mouse
                    // event. The click is reported as PartClicked from this view instead.
                    e.Handled = true;
                    RaiseEvent(new PartClickedEventArgs(PartClickedEvent, this, id));
                };
                _runs[id] = run;
            }
            BodyText.Inlines.Add(run);
        }
        HighlightParts();
    }

    /// <summary>Re-tints the parts: the active one gets the accent wash, every other one none. Shows the play glyph while
    /// the segment or one of its parts is sounding.</summary>
    private void HighlightParts()
    {
        foreach (var (id, run) in _runs)
        {
            // Setting Background to null replaces any resource reference, including the hover
            // tint, with no background.
            if (id == ActivePartId)
                run.SetResourceReference(TextElement.BackgroundProperty, "Brush.AccentSubtle");
            else
                run.Background = null;
        }
        // For example, with IsPlaying false and ActivePartId "p2", the glyph is visible if "p2" is
        // one of this view's playable runs and collapsed otherwise.
        PlayGlyph.Visibility = IsPlaying || (ActivePartId != null && _runs.ContainsKey(ActivePartId))
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private static BlurEffect Frozen(BlurEffect e)
    {
        e.Freeze();
        return e;
    }

    /// <summary>
    /// Creates a string property with the given default, wired to the shared Update callback.
    /// </summary>
    private static DependencyProperty Register(string name, string fallback) =>
        DependencyProperty.Register(name, typeof(string), typeof(TranscriptSegmentView), new PropertyMetadata(fallback, Changed));

    private void Update()
    {
        var live = Kind == SegmentKind.Live;

        // Live segments never show the header, and neither does a segment with no speaker name.
        Header.Visibility = live || Speaker.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        SpeakerText.Text = Speaker;
        // Speaker colours cycle through six brushes.
        SpeakerText.SetResourceReference(TextBlock.ForegroundProperty,
            $"Brush.Speaker{(System.Math.Max(1, SpeakerIndex) - 1) % 6 + 1}");
        TimeText.Text = Time;
        LangText.Text = LanguageLabel;
        LangText.Visibility = LanguageLabel.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Text may overwrite the body only while there are no playable runs; assigning it
        // otherwise would wipe the clickable inlines.
        if (_runs.Count == 0)
            BodyText.Text = Text;
        // Called here so that a change to IsPlaying also shows or hides the play glyph.
        HighlightParts();
        BodyText.SetResourceReference(TextBlock.ForegroundProperty, live ? "Brush.TextMuted" : "Brush.Text");

        TranslationPanel.Visibility = Translation.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        TranslationLang.Text = TranslationLanguage;
        TranslationText.Text = Translation;
        // The blur applies only while HideTranslation is set and the pointer is outside the
        // control.
        var blur = HideTranslation && !_hover;
        TranslationText.Effect = blur ? Blur : null;
        TranslationText.ToolTip = blur ? "Passe o mouse para ver a tradução" : null;

        // The whole card takes the accent wash while the segment is playing, on top of the play
        // glyph.
        if (IsPlaying)
            Bd.SetResourceReference(Border.BackgroundProperty, "Brush.AccentSubtle");
        else
            Bd.Background = Brushes.Transparent;

        // The segment announces itself as a whole.
        AutomationProperties.SetName(this, live ? "Ao vivo: " + Text : $"{Speaker}, {Time}: {Text}");
    }
}
