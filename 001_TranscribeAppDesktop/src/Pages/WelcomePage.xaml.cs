/*
 * Drives a first-run sign-in page made of two parts: a carousel of feature slides that advances by
 * itself, and a card that switches between three faces. Browser sign-in goes through SignInAsync,
 * which the retry button can cancel. The e-mail path runs from OnSendCode to the code step, where
 * OnVerify and OnResend both rely on the EmailCodeSent record kept in _sent. Each e-mail request
 * runs through BusyAsync, which locks the pressed button and sends failures to the shared Error
 * text. A sign-in that completes on either path raises SignedIn, and only Show changes the
 * carousel position _index.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TranscribeApp.Core.Backend;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace TranscribeApp.Desktop.Pages;

/// <summary>
/// Shown once, the first time the app opens there's no sign-in session yet. A short
/// carousel of what Dranomex does behind it, and the way in: continue with Google, or with
/// an e-mail and a code.
/// </summary>
public partial class WelcomePage : UserControl
{
    /// <summary>
    /// Backend client used for every sign-in call: browser sign-in, and sending, resending and
    /// verifying e-mail codes.
    /// </summary>
    private readonly BackendTokenProvider _tokens;

    // The browser sign-in in progress; the retry button cancels it, for when the
    // browser tab was closed.
    private CancellationTokenSource? _signIn;

    // The code a person just asked for and its destination.
    private EmailCodeSent? _sent;

    /// <summary>
    /// Raised only after a browser or e-mail-code sign-in completes without throwing; the page
    /// itself does not navigate anywhere.
    /// </summary>
    public event Action? SignedIn;

    /// <summary>
    /// Moves the carousel one slide forward per tick, and runs only between Loaded and Unloaded.
    /// </summary>
    private readonly DispatcherTimer _autoAdvance = new() { Interval = TimeSpan.FromSeconds(7) };

    public WelcomePage(BackendTokenProvider tokens)
    {
        _tokens = tokens;
        InitializeComponent();
        for (var slide = 0; slide < Slides.Length; slide++)
        {
            // Copies the counter for the lambda because a for-loop variable is shared by all
            // iterations; capturing slide directly would give every dot 3 (Slides.Length), which
            // Show wraps to the first slide.
            var target = slide;
            var dot = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(4, 0, 4, 0),
                Cursor = Cursors.Hand
            };
            dot.MouseLeftButtonUp += (_, _) => Show(target, restartTimer: true);
            // Show casts each child of Dots to Border and matches it to a slide by position, so
            // nothing else may be added to this panel.
            Dots.Children.Add(dot);
        }
        _autoAdvance.Tick += (_, _) => Show(_index + 1, restartTimer: false);
        Loaded += (_, _) => _autoAdvance.Start();
        Unloaded += (_, _) => _autoAdvance.Stop();
        // Runs after the dots exist so that the first slide's dot is widened. The timer is not
        // restarted here because Loaded starts it.
        Show(0, restartTimer: false);
    }

    private void OnGoogle(object sender, RoutedEventArgs e) => SignInAsync(SignInProvider.Google);

    private void OnOther(object sender, RoutedEventArgs e) => ShowStep(EmailStep);

    /// <summary>Swaps between the three faces of the card, hiding the two that are not next.</summary>
    private void ShowStep(FrameworkElement step)
    {
        foreach (var element in new FrameworkElement[] { Choices, EmailStep, CodeStep })
            element.Visibility = ReferenceEquals(element, step) ? Visibility.Visible : Visibility.Collapsed;
        Error.Visibility = Visibility.Collapsed;
        // The status line belongs only to the choices face; the e-mail and code steps hide it.
        Status.Visibility = ReferenceEquals(step, Choices) ? Visibility.Visible : Visibility.Collapsed;
        // Focus is queued at Background priority so it runs after layout has made the box visible,
        // since a collapsed element cannot take focus.
        if (ReferenceEquals(step, EmailStep))
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    EmailBox.Focus();
                    EmailBox.SelectAll();
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        // Clearing the box drops a code typed for an earlier request whenever this step is shown
        // again, for example after going back to change the e-mail.
        if (ReferenceEquals(step, CodeStep))
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    CodeBox.Clear();
                    CodeBox.Focus();
                }),
                System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnBackToChoices(object sender, RoutedEventArgs e) => ShowStep(Choices);

    private void OnOtherEmail(object sender, RoutedEventArgs e) => ShowStep(EmailStep);

    private void OnEmailKey(object sender, KeyEventArgs e)
    {
        // While a step runs, its button is disabled, and Enter in either box waits for it too.
        if (e.Key == Key.Enter && SendCodeButton.IsEnabled)
            OnSendCode(sender, e);
    }

    private void OnCodeKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && VerifyButton.IsEnabled)
            OnVerify(sender, e);
    }

    private async void OnSendCode(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            ShowError("Digite um e-mail válido.");
            return;
        }
        // Only a successful send moves the card to the code step; on failure BusyAsync shows the
        // error and the e-mail step stays.
        await BusyAsync(SendCodeButton, "Enviando código…", async () =>
        {
            // Replaces any earlier record, so resend and verify always act on the latest e-mail
            // sent to.
            _sent = await _tokens.SendEmailCodeAsync(email);
            ShowStep(CodeStep);
            ShowCodeInfo("Enviamos um código");
        });
    }

    private async void OnResend(object sender, RoutedEventArgs e)
    {
        if (_sent is null)
            return;
        await BusyAsync(ResendButton, null, async () =>
        {
            // The returned record replaces the old one, so the next verification and info text use
            // what the resend gave back.
            _sent = await _tokens.ResendEmailCodeAsync(_sent);
            ShowCodeInfo("Enviamos um novo código");
        });
    }

    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        if (_sent is null)
            return;
        // Counts only digits, so "12 34 56" meets a length of 6, while "12345" is rejected locally
        // without calling the backend.
        if (CodeBox.Text.Count(char.IsDigit) < _sent.CodeLength)
        {
            ShowError($"O código tem {_sent.CodeLength} números.");
            return;
        }
        await BusyAsync(VerifyButton, "Entrando…", async () =>
        {
            // The raw box text, spaces included, is what the backend receives.
            await _tokens.VerifyEmailCodeAsync(_sent, CodeBox.Text);
            SignedIn?.Invoke();
        });
    }

    private void ShowCodeInfo(string prefix)
    {
        CodeInfo.Text = $"{prefix} de {_sent!.CodeLength} números para {_sent.Email}."
            + (_sent.NewAccount ? " Sua conta será criada ao entrar." : "")
            + " Confira também o spam.";
        // Limits typing to the code length the backend reported for this send.
        CodeBox.MaxLength = _sent.CodeLength;
    }

    private void ShowError(string message)
    {
        Error.Text = message;
        Error.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Runs a sign-in step with the button locked and its label swapped, so a second
    /// press cannot start a second request, while the step itself owns how it fails
    /// (each step has its own place for an error to live).
    /// </summary>
    private async Task BusyAsync(Button button, string? busyText, Func<Task> work)
    {
        // The original content is kept so the finally block can put it back whether the step
        // succeeds or throws.
        var label = button.Content;
        button.IsEnabled = false;
        if (busyText is not null)
            button.Content = busyText;
        // Clears any earlier error so that a failed retry shows only its own message.
        Error.Visibility = Visibility.Collapsed;
        try
        {
            await work();
        }
        catch (BackendException ex)
        {
            // Backend messages are shown as they are, and any other exception gets a generic
            // prefix.
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowError("Não deu para entrar: " + ex.Message);
        }
        finally
        {
            // Restoring in finally re-enables the button even after an error, so the person can
            // try again.
            button.Content = label;
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// With no browser sign-in running, _signIn is null and the press does nothing.
    /// </summary>
    private void OnRetry(object sender, RoutedEventArgs e) => _signIn?.Cancel();

    private void OnPrevious(object sender, RoutedEventArgs e) => Show(_index - 1, restartTimer: true);

    private void OnNext(object sender, RoutedEventArgs e) => Show(_index + 1, restartTimer: true);

    private async Task SignInAsync(SignInProvider provider)
    {
        // A second press while a browser sign-in is pending is ignored.
        if (_signIn is not null)
            return;
        // The source is disposed when the method returns, after finally has cleared _signIn, so
        // the retry button can no longer reach it.
        using var cts = _signIn = new CancellationTokenSource();
        Choices.Visibility = Visibility.Collapsed;
        Waiting.Visibility = Visibility.Visible;
        Error.Visibility = Visibility.Collapsed;
        Status.Text = "Termine o login no navegador que abriu. Fechou a aba? Clique em Tentar de novo.";
        try
        {
            // Cancelling the token throws out of this await, and the filtered catch below turns it
            // into a silent return to the choices.
            await _tokens.SignInAsync(provider, cts.Token);
            SignedIn?.Invoke();
        }
        catch (Exception) when (cts.IsCancellationRequested)
        {
            // Back to where it was; no error for a cancelled attempt.
        }
        catch (Exception ex)
        {
            // An MSAL cancellation, raised when the sign-in is cancelled on the browser side, gets
            // its own short message instead of the raw exception text.
            Error.Text = ex is Microsoft.Identity.Client.MsalClientException { ErrorCode: "authentication_canceled" }
                ? "O login foi cancelado."
                : "Não deu para entrar: " + ex.Message;
            Error.Visibility = Visibility.Visible;
        }
        finally
        {
            // Clearing the field lets a later press start a new attempt.
            _signIn = null;
            Status.Text = "Você entra pelo navegador, com segurança.";
            Waiting.Visibility = Visibility.Collapsed;
            Choices.Visibility = Visibility.Visible;
        }
    }

    private int _index;

    private void Show(int index, bool restartTimer)
    {
        // Wraps in both directions: with 3 slides, index -1 becomes (-1 % 3 + 3) % 3 = 2, and
        // index 3 becomes 0.
        _index = (index % Slides.Length + Slides.Length) % Slides.Length;
        var slide = Slides[_index];
        Eyebrow.Text = "DRANOMEX  ·  " + slide.Feature;
        Headline.Text = slide.Headline;
        Showcase.Content = BuildShowcase(slide);
        for (var i = 0; i < Dots.Children.Count; i++)
        {
            var dot = (Border)Dots.Children[i];
            dot.Width = i == _index ? 32 : 8;
            // The current dot is 32 wide and fully white, and the others are 8 wide and
            // half-transparent.
            dot.Background = new SolidColorBrush(i == _index
                ? Colors.White : Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));
        }
        ((UIElement)Showcase.Content).BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350)));
        // A manual move resets the countdown so the chosen slide gets the full seven seconds. This
        // happens only while the timer runs, so it will not start before Loaded.
        if (restartTimer && _autoAdvance.IsEnabled)
        {
            _autoAdvance.Stop();
            _autoAdvance.Start();
        }
    }

    /// <summary>
    /// One carousel entry: Feature goes to the eyebrow, Headline to the heading, and the rest to
    /// the showcase card.
    /// </summary>
    private sealed record Slide(string Feature, string Headline, string CardTitle, string[] Lines, string[] Chips, string Quote);

    /// <summary>
    /// The array order is the carousel order, and the constructor makes one dot per entry.
    /// </summary>
    private static readonly Slide[] Slides =
    [
        new("Transcrição", "Transcreva conversas em tempo real e saiba quem falou o quê.",
            "Reunião de planejamento",
            ["Ana: Vamos fechar o cronograma da migração hoje.",
             "Bruno: O teste de failover fica para sexta.",
             "Ana: Perfeito, eu cuido do runbook."],
            ["Falantes", "Ao vivo", "Busca"],
            "Parei de anotar. Agora presto atenção na conversa."),
        new("Tradução", "Traduza enquanto as pessoas falam, nos dois sentidos.",
            "Call com o fornecedor",
            ["EN: We can ship the first batch next week.",
             "PT: Podemos enviar o primeiro lote na semana que vem.",
             "PT: Ótimo, confirmo por e-mail hoje."],
            ["Inglês ↔ Português", "Ao vivo", "Texto final"],
            "Falo com clientes de fora sem medo de perder nada."),
        new("Ações de IA", "Resumos, tarefas e respostas sobre a conversa em um clique.",
            "Resumo",
            ["• O cronograma da migração foi aprovado.",
             "• Failover agendado para sexta-feira.",
             "• Ana é responsável pelo runbook."],
            ["Resumo", "Tarefas", "Pontos-chave", "Pergunte"],
            "O resumo sai pronto para mandar para o time.")
    ];

    /// <summary>A small window onto what the app does, not a mock-up of its main window.</summary>
    private static UIElement BuildShowcase(Slide slide)
    {
        // New brushes are built on every call, once per slide change.
        var dark = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37));
        var muted = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));
        var teal = new SolidColorBrush(Color.FromRgb(0x0F, 0x76, 0x6E));

        var card = new StackPanel();
        var windowDots = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        foreach (var color in new[] { Color.FromRgb(0xF8, 0x71, 0x71), Color.FromRgb(0xFB, 0xBF, 0x24), Color.FromRgb(0x34, 0xD3, 0x99) })
            windowDots.Children.Add(new Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(color), Margin = new Thickness(0, 0, 5, 0)
            });
        card.Children.Add(windowDots);
        card.Children.Add(new TextBlock
        {
            Text = slide.CardTitle, FontWeight = FontWeights.SemiBold, FontSize = 15,
            Foreground = dark, Margin = new Thickness(0, 0, 0, 10)
        });
        foreach (var line in slide.Lines)
            card.Children.Add(new TextBlock
            {
                Text = line, Foreground = dark, FontSize = 13, LineHeight = 20,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
            });
        var chips = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The first chip is drawn highlighted, with white text on teal, and the rest are muted.
        for (var i = 0; i < slide.Chips.Length; i++)
            chips.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Background = i == 0 ? teal : new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF4)),
                Child = new TextBlock
                {
                    Text = slide.Chips[i], FontSize = 11,
                    Foreground = i == 0 ? Brushes.White : muted
                }
            });
        card.Children.Add(chips);
        // The card sits off-centre against its own frame.
        var panel = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 16, 20, 16),
            MaxWidth = 420, Margin = new Thickness(0, 36, 56, 0),
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.25, Color = Colors.Black },
            Child = card
        };
        // The quote is the slide's pull line, in the top right corner over the card.
        var quote = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x13, 0x4E, 0x4A)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(16, 10, 16, 10),
            MaxWidth = 230, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = slide.Quote, Foreground = Brushes.White, FontSize = 14, LineHeight = 20,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right
            }
        };
        // In a Grid, later children draw on top, so the quote overlaps the card; the card's top
        // and right margins leave the corner where the quote sits.
        return new Grid { Children = { panel, quote } };
    }
}
