/*
 * Wraps a WPF MediaPlayer and exposes its state as observable properties for binding. Load opens a
 * file and stores the list of parts. A 40 ms DispatcherTimer, running only while playing, calls
 * Tick to copy the player's position into Position. When a single part is playing, Tick stops
 * playback at that part's stop point; otherwise it moves ActivePartId to the part under the
 * playhead.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TranscribeApp.Desktop.Services;

/// <summary>
/// Toca o áudio de uma gravação, inteiro ou trecho a trecho.
/// </summary>
public sealed partial class AudioPlayback : ObservableObject, IDisposable
{
    /// <summary>
    /// PlayPart starts this early and stops TailMs late, so a part at 1000–2500 ms plays from 850
    /// to 2800 ms.
    /// </summary>
    private const int LeadMs = 150;
    private const int TailMs = 300;

    private readonly MediaPlayer _player = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(40),
    };
    private IReadOnlyList<PlayablePart> _parts = [];
    /// <summary>
    /// This is the stop point in ms for part playback, and null means free play. Seek and Pause
    /// clear it, so a manual seek ends part playback.
    /// </summary>
    private long? _stopAtMs;

    public AudioPlayback()
    {
        _timer.Tick += (_, _) => Tick();
        _player.MediaOpened += (_, _) =>
        {
            if (_player.NaturalDuration.HasTimeSpan)
                Duration = _player.NaturalDuration.TimeSpan.TotalSeconds;
            IsReady = true;
            // Aberto sem pedido de tocar, fica parado.
            if (!IsPlaying) _player.Pause();
        };
        _player.MediaEnded += (_, _) => Pause();
        _player.MediaFailed += (_, e) => Problem = "Não deu para abrir o áudio: " + e.ErrorException?.Message;
    }

    [ObservableProperty] public partial double Position { get; set; }
    [ObservableProperty] public partial double Duration { get; set; }
    [ObservableProperty] public partial bool IsPlaying { get; set; }
    [ObservableProperty] public partial bool IsReady { get; set; }

    [ObservableProperty]
    public partial double Speed { get; set; } = 1.0;

    /// <summary>
    /// The speed is applied at once only while playing. Play sets SpeedRatio from Speed again, so a
    /// change made while paused takes effect on the next play.
    /// </summary>
    partial void OnSpeedChanged(double value)
    {
        if (IsPlaying)
            _player.SpeedRatio = value;
    }

    [ObservableProperty] public partial string? ActivePartId { get; set; }
    [ObservableProperty] public partial string? Problem { get; set; }

    public bool IsMuted
    {
        get => _player.IsMuted;
        set => _player.IsMuted = value;
    }

    public void Load(string file, double durationSeconds, IReadOnlyList<PlayablePart> parts)
    {
        _parts = parts;
        Duration = durationSeconds;
        _player.Open(new Uri(file, UriKind.Absolute));
    }

    /// <summary>Troca o texto que se ouve; segue tocando de onde já se estava.</summary>
    public void UpdateParts(IReadOnlyList<PlayablePart> parts) => _parts = parts;

    public void Toggle()
    {
        if (IsPlaying) Pause(); else Play(null);
    }

    /// <summary>Reproduz um trecho, do início ao fim, e para.</summary>
    public void PlayPart(string partId)
    {
        var part = _parts.FirstOrDefault(p => p.Id == partId);
        if (part is null) return;
        // Math.Max keeps the start at 0 for parts that begin in the first 150 ms.
        SeekMs(Math.Max(0, part.StartMs - LeadMs));
        ActivePartId = part.Id;
        Play(part.EndMs + TailMs);
    }

    public void ReplayCurrent()
    {
        var id = ActivePartId;
        if (id is not null)
        {
            PlayPart(id);
            return;
        }
        // With no active part, this replays the part at the playhead: a Position of 3.2 s looks up
        // 3200 ms.
        var part = PartAt((long)(Position * 1000));
        if (part is not null) PlayPart(part.Id);
    }

    /// <summary>
    /// Clamp keeps the target between 0 and Duration, and Math.Max stops a negative Duration from
    /// giving an invalid range.
    /// </summary>
    public void Skip(double seconds) => Seek(Math.Clamp(Position + seconds, 0, Math.Max(0, Duration)));

    public void Seek(double seconds)
    {
        SeekMs((long)(seconds * 1000));
        _stopAtMs = null;
    }

    public void Pause()
    {
        _player.Pause();
        _timer.Stop();
        _stopAtMs = null;
        IsPlaying = false;
        // Calling Tick after stopping copies the player's final position into Position.
        Tick();
    }

    private void Play(long? stopAtMs)
    {
        _stopAtMs = stopAtMs;
        _player.SpeedRatio = Speed;
        _player.Play();
        IsPlaying = true;
        _timer.Start();
    }

    private void SeekMs(long ms)
    {
        _player.Position = TimeSpan.FromMilliseconds(ms);
        Position = ms / 1000.0;
    }

    private void Tick()
    {
        var ms = (long)_player.Position.TotalMilliseconds;
        Position = ms / 1000.0;

        if (_stopAtMs is { } stop && ms >= stop)
        {
            Pause();
            return;
        }
        // In free play the highlight follows the playhead. Before the first part, PartAt gives
        // null and the previous ActivePartId is kept.
        if (_stopAtMs is null && IsPlaying)
            ActivePartId = PartAt(ms)?.Id ?? ActivePartId;
    }

    /// <summary>
    /// Returns the last part whose StartMs is at or before ms. The early break assumes _parts is
    /// ordered by StartMs. An empty list, or a time before the first part, gives null.
    /// </summary>
    private PlayablePart? PartAt(long ms)
    {
        PlayablePart? current = null;
        foreach (var part in _parts)
        {
            if (part.StartMs > ms) break;
            current = part;
        }
        return current;
    }

    public void Dispose()
    {
        _timer.Stop();
        _player.Close();
    }
}
