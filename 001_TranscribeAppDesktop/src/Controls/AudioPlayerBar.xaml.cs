/*
 * A media bar where state comes in through dependency properties and commands go out through
 * events, except speed, which writes straight back to the two-way Speed property. Every property
 * change reruns Update, which pushes values into the slider, time text, play glyph and speed box.
 * Those writes would normally fire the controls' own change handlers, so Update sets _updating and
 * the handlers ignore changes made while it is true; only real user input raises SeekRequested or
 * changes Speed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
namespace TranscribeApp.Desktop.Controls;

/// <summary>
/// Barra de mídia do player: tocar/pausar, avançar/voltar 5s, repetir, barra de progresso com tempo
/// e velocidade. Comandos sobem pelos eventos; o estado desce por propriedades.
/// </summary>
public partial class AudioPlayerBar : UserControl
{
    /// <summary>
    /// Item order matches SpeedBox entries index for index; index 2 (1.0) is the fallback
    /// selection.
    /// </summary>
    private static readonly double[] Speeds = { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 };
    private static readonly PropertyChangedCallback Changed = (d, _) => ((AudioPlayerBar)d).Update();

    public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
        nameof(Position), typeof(double), typeof(AudioPlayerBar), new PropertyMetadata(0.0, Changed));
    public static readonly DependencyProperty DurationProperty = DependencyProperty.Register(
        nameof(Duration), typeof(double), typeof(AudioPlayerBar), new PropertyMetadata(0.0, Changed));
    public static readonly DependencyProperty IsPlayingProperty = DependencyProperty.Register(
        nameof(IsPlaying), typeof(bool), typeof(AudioPlayerBar), new PropertyMetadata(false, Changed));
    public static readonly DependencyProperty SpeedProperty = DependencyProperty.Register(
        nameof(Speed), typeof(double), typeof(AudioPlayerBar), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, Changed));

    public double Position { get => (double)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
    public double Duration { get => (double)GetValue(DurationProperty); set => SetValue(DurationProperty, value); }
    public bool IsPlaying { get => (bool)GetValue(IsPlayingProperty); set => SetValue(IsPlayingProperty, value); }
    public double Speed { get => (double)GetValue(SpeedProperty); set => SetValue(SpeedProperty, value); }

    public event Action? PlayToggled;
    public event Action<double>? SeekRequested;
    public event Action<double>? SkipRequested;
    public event Action? ReplayRequested;

    /// <summary>
    /// True only while Update is writing to the controls.
    /// </summary>
    private bool _updating;

    public AudioPlayerBar()
    {
        InitializeComponent();
        // Labels use the current culture, e.g. 0.75 becomes "0.75×" and 1.0 becomes "1×".
        SpeedBox.ItemsSource = Speeds.Select(s => $"{s:0.##}×").ToList();
        Loaded += (_, _) => Update();
    }

    private void OnPlayClick(object sender, RoutedEventArgs e) => PlayToggled?.Invoke();
    private void OnBack(object sender, RoutedEventArgs e) => SkipRequested?.Invoke(-5);
    private void OnForward(object sender, RoutedEventArgs e) => SkipRequested?.Invoke(5);
    private void OnReplay(object sender, RoutedEventArgs e) => ReplayRequested?.Invoke();
    private void OnSeek(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_updating) SeekRequested?.Invoke(e.NewValue);
    }

    private void OnSpeedChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, which would index out of range.
        if (!_updating && SpeedBox.SelectedIndex >= 0)
            Speed = Speeds[SpeedBox.SelectedIndex];
    }

    private void Update()
    {
        _updating = true;
        try
        {
            // Keeps the slider range above zero while Duration is still 0 or unknown.
            Seek.Maximum = Math.Max(1, Duration);
            Seek.Value = Math.Min(Position, Seek.Maximum);
            TimeText.Text = Format(Position) + " / " + Format(Duration);
            PlayGlyph.Text = IsPlaying ? Glyphs.Pause : Glyphs.Play;
            AutomationProperties.SetName(PlayButton, IsPlaying ? "Pausar" : "Tocar");
            // Matches within 0.01. A Speed of 1.3 finds nothing, so the box shows 1× while Speed
            // stays 1.3, because OnSpeedChanged skips the change made here.
            int index = Array.FindIndex(Speeds, s => Math.Abs(s - Speed) < 0.01);
            SpeedBox.SelectedIndex = index < 0 ? 2 : index;
        }
        finally
        {
            _updating = false;
        }
    }

    private static string Format(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        // The hour form is used only from one hour up: 3725 s gives "1:02:05", 125 s gives "2:05".
        return seconds >= 3600 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
    }
}
