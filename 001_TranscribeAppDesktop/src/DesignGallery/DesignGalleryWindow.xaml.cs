/*
 * A window that lists every "Brush." resource of the first merged dictionary as a colour chip with
 * name and hex value, plus buttons that switch the theme mode. The list is rebuilt whenever
 * ThemeService.Changed fires, and the window unsubscribes when closed. Given a screenshot path,
 * the window waits after its first render until the application is idle. It then renders its
 * content to a PNG at double resolution and closes itself, whether or not the capture succeeded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Threading;
using TranscribeApp.Desktop.Services;

namespace TranscribeApp.Desktop.DesignGallery;

public partial class DesignGalleryWindow : Window
{
    private readonly string? _screenshotPath;

    public DesignGalleryWindow(string? screenshotPath)
    {
        _screenshotPath = screenshotPath;
        InitializeComponent();
        // Applied once the window handle exists, since the title bar belongs to the native window.
        SourceInitialized += (_, _) => ThemeService.ApplyTitleBar(this);
        ThemeService.Changed += OnThemeChanged;
        // The event is static, so without this the closed window would keep receiving theme
        // changes and stay referenced.
        Closed += (_, _) => ThemeService.Changed -= OnThemeChanged;
        // Fills the label and swatches once at startup, before any theme change happens.
        OnThemeChanged();
        if (_screenshotPath != null)
            ContentRendered += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(CaptureAndClose));
    }

    private void OnLight(object sender, RoutedEventArgs e) => ThemeService.SetMode(AppTheme.Light);

    private void OnDark(object sender, RoutedEventArgs e) => ThemeService.SetMode(AppTheme.Dark);

    private void OnSystem(object sender, RoutedEventArgs e) => ThemeService.SetMode(AppTheme.System);

    private void OnThemeChanged()
    {
        ThemeLabel.Text = $"Tema: {(ThemeService.IsDark ? "escuro" : "claro")}"
            + (ThemeService.Mode == AppTheme.System ? " (Windows)" : "");
        BuildSwatches();
    }

    private void BuildSwatches()
    {
        Swatches.Children.Clear();
        // Only the first merged dictionary is read, and every "Brush." key in it must hold a
        // SolidColorBrush or the cast throws.
        var dict = Application.Current.Resources.MergedDictionaries[0];
        var keys = dict.Keys.OfType<string>().Where(k => k.StartsWith("Brush.", StringComparison.Ordinal)).Order();
        foreach (var key in keys)
        {
            var brush = (SolidColorBrush)dict[key];
            var color = brush.Color;

            var chip = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
            // The chip follows the resource live, but the hex text is a snapshot, which is why the
            // whole list is rebuilt on every theme change.
            chip.SetResourceReference(Border.BackgroundProperty, key);
            chip.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");

            // "Brush.Accent" is shown as "Accent".
            var name = new TextBlock { Text = key["Brush.".Length..] };
            name.SetResourceReference(StyleProperty, "Text.BaseStrong");
            // Alpha is dropped; only red, green and blue appear.
            var hex = new TextBlock { Text = $"#{color.R:x2}{color.G:x2}{color.B:x2}" };
            hex.SetResourceReference(StyleProperty, "Text.Caption");

            var labels = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(name);
            labels.Children.Add(hex);

            var card = new StackPanel { Orientation = Orientation.Horizontal, Width = 200, Margin = new Thickness(0, 0, 8, 12) };
            card.Children.Add(chip);
            card.Children.Add(labels);
            Swatches.Children.Add(card);
        }
    }

    private void CaptureAndClose()
    {
        try
        {
            var visual = GalleryContent;
            // Adds a 40-unit margin on every side, matching the 40,40 offset used for the content
            // below.
            double width = visual.ActualWidth + 80;
            double height = visual.ActualHeight + 80;

            var group = new DrawingVisual();
            using (var dc = group.RenderOpen())
            {
                // Drawn first so transparent parts of the content show the theme background
                // instead of empty pixels.
                dc.DrawRectangle(
                    (Brush)FindResource("Brush.Bg"),
                    null,
                    new Rect(0, 0, width, height));
                dc.DrawRectangle(
                    new VisualBrush(visual),
                    null,
                    new Rect(40, 40, visual.ActualWidth, visual.ActualHeight));
            }

            // Twice the size at 192 DPI gives a 2× image: content of 600×400 becomes 680×480 with
            // margins, then 1360×960 pixels.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width * 2), (int)Math.Ceiling(height * 2), 96 * 2, 96 * 2, PixelFormats.Pbgra32);
            bitmap.Render(group);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create replaces any existing file at the path.
            using var stream = File.Create(_screenshotPath!);
            encoder.Save(stream);
        }
        finally
        {
            // The window closes even if rendering or writing throws; the exception still
            // propagates afterwards.
            Close();
        }
    }
}
