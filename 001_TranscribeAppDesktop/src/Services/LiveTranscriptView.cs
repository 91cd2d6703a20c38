using System.Collections;
using System.Windows;
using System.Windows.Controls;
using TranscribeApp.Desktop.Controls;
using TranscribeApp.Desktop.ViewModels;

namespace TranscribeApp.Desktop.Services;

/// <summary>
/// One box of the Traduzir page: each <see cref="BoxLine"/> as its speaker header (where it starts a
/// speaker's turn), then its text, muted while it is still partial. A hidden line (learning mode)
/// stays blurred until the pointer is over it, as TranscriptSegmentView does for translations.
/// </summary>
public sealed class LiveTranscriptView : ItemsControl
{
    public static readonly DependencyProperty MessagesSourceProperty = DependencyProperty.Register(
        nameof(MessagesSource), typeof(IEnumerable), typeof(LiveTranscriptView),
        new PropertyMetadata(null, (d, e) => ((LiveTranscriptView)d).ItemsSource = (IEnumerable?)e.NewValue));

    public IEnumerable? MessagesSource
    {
        get => (IEnumerable?)GetValue(MessagesSourceProperty);
        set => SetValue(MessagesSourceProperty, value);
    }

    protected override DependencyObject GetContainerForItemOverride() =>
        new StackPanel { Margin = new Thickness(0, 0, 0, 8), Background = System.Windows.Media.Brushes.Transparent };

    protected override bool IsItemItsOwnContainerOverride(object item) => false;

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        var panel = (StackPanel)element;
        panel.Children.Clear();
        if (item is not BoxLine line) return;

        if (line.HasSpeakerHeader)
        {
            var header = new TextBlock { Text = line.Header, FontWeight = FontWeights.SemiBold, FontSize = FontSize * 0.7, Margin = new Thickness(0, 0, 0, 2) };
            header.SetResourceReference(TextBlock.ForegroundProperty, line.SpeakerBrush);
            panel.Children.Add(header);
        }

        var text = new TextBlock { Text = line.Text, TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.ForegroundProperty, line.IsFinal ? "Brush.Text" : "Brush.TextMuted");
        panel.Children.Add(text);
        if (!line.Hidden) return;
        text.Effect = TranscriptSegmentView.Blur;
        text.ToolTip = "Passe o mouse para ver a tradução";
        panel.MouseEnter += (_, _) => text.Effect = null;
        panel.MouseLeave += (_, _) => text.Effect = TranscriptSegmentView.Blur;
    }
}
