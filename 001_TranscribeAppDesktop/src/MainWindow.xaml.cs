/*
 * Hosts the sidebar navigation and one content host, Page, which shows the scribe, translate,
 * settings or help page, or a single recording's detail page. The constructor builds both capture
 * view models and their pages once and subscribes to worker, account and token events. Each of
 * those handlers is queued onto the UI thread with Dispatcher.BeginInvoke. Navigation runs Select
 * → list selection → OnNavigate → PageFor, and _detail, _detailSection and _settingsTab carry
 * state between these steps. The welcome screen swaps the whole window Content away from Root, and
 * Capture renders the current content to a PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using TranscribeApp.Core.Backend;
using TranscribeApp.Desktop.Pages;
using TranscribeApp.Desktop.Services;
using TranscribeApp.Desktop.ViewModels;

namespace TranscribeApp.Desktop;

public partial class MainWindow : Window
{
    private readonly AppServices _app;
    private readonly ScribeViewModel _scribe;
    private readonly ScribePage _scribePage;
    private readonly TranslatorViewModel _translator;
    private readonly TranslatorPage _translatorPage;
    private DetailPage? _detail;
    private WelcomePage? _welcome;
    private HelpPage? _help;
    /// <summary>
    /// The section a detail page was opened from: navigating to any other section drops the detail
    /// page, and Back returns to this section's page.
    /// </summary>
    private string _detailSection = "scribe";
    /// <summary>
    /// Survives rebuilds of the settings page, which is recreated on every visit; it is set by
    /// ShowSection, OnCreditsClick and the page's TabChanged event.
    /// </summary>
    private string _settingsTab = "system";

    public MainWindow(AppServices app)
    {
        _app = app;
        InitializeComponent();
        // Deferred to SourceInitialized, which fires once the window's native handle exists.
        SourceInitialized += (_, _) => ThemeService.ApplyTitleBar(this);
        _scribe = new ScribeViewModel(app);
        _scribePage = new ScribePage(_scribe);
        _scribePage.OpenRecording += id => OpenRecording(id, "scribe");
        _translator = new TranslatorViewModel(app);
        _translatorPage = new TranslatorPage(_translator);
        _translatorPage.OpenRecording += id => OpenRecording(id, "translate");
        // Worker events can be raised off the UI thread, so the handler is queued to the
        // dispatcher; the open detail page reloads only when its recording is the one that
        // changed.
        app.Worker.RecordingChanged += id => Dispatcher.BeginInvoke(() =>
        {
            _scribe.Reload();
            _translator.Reload();
            if (_detail?.ViewModel.Id == id) _detail.ViewModel.Reload();
        });
        // Failures of background jobs are shown on the status line.
        app.Worker.JobFailed += (_, e) => Dispatcher.BeginInvoke(() =>
            WorkerStatus.Text = "Último erro em segundo plano: " + e.Message);
        app.AccountChanged += () => Dispatcher.BeginInvoke(ShowAccount);
        ShowAccount();
        // Without BackendTokens there is no Changed subscription, so the welcome screen only
        // appears through ShowSection("welcome").
        if (app.BackendTokens is { } tokens)
        {
            // The welcome screen is up while no account is signed in and goes
            // away once sign-in finishes.
            tokens.Changed += () => Dispatcher.BeginInvoke(() => ShowWelcome(tokens.Account is null));
        }
        // Selecting an item raises SelectionChanged, and OnNavigate then fills Page with the
        // scribe page.
        Select("scribe");
    }

    /// <summary>Shows the welcome screen for an account that isn't signed in yet, and
    /// the normal window otherwise.</summary>
    private void ShowWelcome(bool show)
    {
        // Calling with show true but no BackendTokens falls through to the else branch and shows
        // Root.
        if (show && _app.BackendTokens is { } tokens)
        {
            // Reused while it stays up across repeated Changed events; it is cleared when hidden,
            // so the next showing gets a fresh page.
            if (_welcome is null)
            {
                _welcome = new WelcomePage(tokens);
                _welcome.SignedIn += () =>
                {
                    ShowWelcome(false);
                    // Fire-and-forget; the refreshed account comes back through AccountChanged and
                    // ShowAccount.
                    _ = _app.RefreshAccountAsync();
                };
            }
            // Replacing the window content detaches Root, and the else branch puts it back. The sidebar
            // and pages keep their state while they are hidden.
            Content = _welcome;
        }
        else
        {
            Content = Root;
            _welcome = null;
        }
    }

    public void OpenRecording(string id, string section = "scribe")
    {
        var vm = new DetailViewModel(_app, id);
        // A recording that no longer exists is not opened, and both lists reload so its stale
        // entry disappears.
        if (!vm.Exists) { _scribe.Reload(); _translator.Reload(); return; }
        _detail = new DetailPage(vm);
        _detailSection = section;
        _detail.Back += () =>
        {
            _detail = null;
            _scribe.Reload();
            _translator.Reload();
            Page.Content = PageFor(_detailSection);
        };
        Select(section);
        Page.Content = _detail;
    }

    public DetailPage? Detail => _detail;

    private void ShowAccount()
    {
        // Without a backend the profile button keeps its XAML state and nothing here is filled in.
        if (_app.Backend is null) return;
        ProfileButton.Visibility = Visibility.Visible;
        var a = _app.Account;
        string? email = a?.Email ?? _app.BackendTokens?.Account;
        ProfileName.Text = _app.BackendTokens?.DisplayName ?? email ?? "Conta do Dranomex";
        ProfileEmail.Text = email ?? "";
        // Hidden when it would repeat the name, e.g. with no DisplayName the name falls back to
        // the email itself.
        ProfileEmail.Visibility = email is null || email == ProfileName.Text ? Visibility.Collapsed : Visibility.Visible;
        // The profile card on the sidebar is where the plan and the balance
        // live. The status line there is only the fallback, so it isn't
        // shown at the same time as the card.
        if (a is not null && a.RemainingCredits is { } credits)
        {
            var ptBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            string name = _app.BackendTokens?.DisplayName ?? a.Email ?? _app.BackendTokens?.Account ?? "?";
            // Uses the first character of the trimmed name, upper-cased in pt-BR, so " ana" gives
            // "A"; an empty or blank name gives "?".
            AvatarInitial.Text = name.Trim().Length > 0 ? name.Trim()[..1].ToUpper(ptBr) : "?";
            CreditsText.Text = a.Unlimited
                ? $"{a.PlanName} · ilimitado"
                : $"{credits.ToString("N2", ptBr)} créditos";
            RenewText.Text = RenewsIn(a.RenewsAt);
            CreditsCard.ToolTip = a.Unlimited
                ? $"Plano {a.PlanName} · transcrição ilimitada com uso justo"
                : $"Plano {a.PlanName} · {a.IncludedCredits?.ToString("N2", ptBr)} créditos por período";
            CreditsCard.Visibility = Visibility.Visible;
            AccountStatus.Visibility = Visibility.Collapsed;
        }
        else
        {
            CreditsCard.Visibility = Visibility.Collapsed;
            AccountStatus.Visibility = Visibility.Visible;
            AccountStatus.Text = AccountSummary();
        }
        // Settings shows the account too, so it has to repaint when the account changes.
        if (Nav?.SelectedItem is ListBoxItem { Tag: "settings" } && _detail is null)
            Page.Content = SettingsPage();
    }

    /// <summary>What the account row should say before there is a live count to show.</summary>
    private string AccountSummary()
    {
        var account = _app.Account;
        if (account is null)
            return _app.AccountProblem ?? "Conectando ao servidor…";
        var credits = account.RemainingCredits;
        // Accounts with a credit balance show credits and renewal; the rest show minutes left out
        // of minutes included.
        return credits is { } left
            ? $"{account.Email ?? _app.BackendTokens?.Account}\nPlano {account.PlanName} · {left.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} créditos · {RenewsIn(account.RenewsAt)}"
            : $"{account.Email ?? _app.BackendTokens?.Account}\nPlano {account.PlanName} · {account.RemainingMinutes} de {account.IncludedMinutes} min restantes";
    }

    /// <summary>"Renews in 12 days" from the remaining time to the next billing period.</summary>
    private static string RenewsIn(DateTimeOffset? at)
    {
        if (at is not { } renews) return "";
        // Ceiling rounds partial days up: 36 hours left gives 1.5 → 2, "renova em 2 dias"; 10
        // hours gives 1, "renova amanhã"; a past date gives 0 or less, "renova hoje".
        int days = (int)Math.Ceiling((renews - DateTimeOffset.Now).TotalDays);
        return days > 1 ? $"renova em {days} dias" : days == 1 ? "renova amanhã" : "renova hoje";
    }

    private async void OnCreditsClick(object sender, MouseButtonEventArgs e)
    {
        // The tab is set before Select, so the settings page is built on the account tab. It shows
        // at once, and the refresh repaints it later through ShowAccount.
        _settingsTab = "account";
        Select("settings");
        await _app.RefreshAccountAsync();
    }

    private void OnProfileClosed(object? sender, EventArgs e) =>
        ProfileButton.IsChecked = false;

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // Closes the profile popup before the awaits, so it doesn't stay open while sign-out runs.
        ProfileButton.IsChecked = false;
        var backend = _app.BackendTokens;
        if (backend is null) return;
        await backend.SignOutAsync();
        await _app.RefreshAccountAsync();
    }

    /// <summary>Shows a section with its demo session, optionally with the options
    /// panel or the discard prompt open.</summary>
    public void ShowLiveDemo(string section, bool openOptions, bool stopped = false, bool discard = false)
    {
        // Selecting first puts the section's page on screen before its demo state and panels are
        // opened.
        Select(section);
        if (section == "scribe")
        {
            _scribe.ShowDemo(stopped);
            if (openOptions) _scribePage.OpenOptions();
            // The discard prompt only applies to a stopped session, so discard without stopped is
            // ignored.
            if (stopped && discard) _scribePage.OpenDiscard();
        }
        else
        {
            _translator.ShowDemo(stopped);
            if (openOptions) _translatorPage.OpenOptions();
            if (stopped && discard) _translatorPage.OpenDiscard();
        }
    }

    public void ShowSection(string tag)
    {
        if (tag == "welcome") { ShowWelcome(true); return; }
        if (tag.StartsWith("settings-"))
        {
            // E.g. "settings-account" stores "account" as the tab and opens settings on it.
            _settingsTab = tag["settings-".Length..];
            Select("settings");
            return;
        }
        Select(tag);
    }

    private void Select(string tag)
    {
        // The tag must match an item in one of the two lists; otherwise First throws, and a
        // non-string Tag makes the cast throw.
        var item = Nav.Items.OfType<ListBoxItem>().Concat(NavBottom.Items.OfType<ListBoxItem>()).First(i => (string)i.Tag == tag);
        (Nav.Items.Contains(item) ? Nav : NavBottom).SelectedItem = item;
    }

    private void OnNavigate(object sender, SelectionChangedEventArgs e)
    {
        var list = (ListBox)sender;
        if (list.SelectedItem is not ListBoxItem item) return;
        // Only one list can feed the viewer at a time, so the other selection is cleared
        // instead of being left stale and blue next to the one the user just picked.
        (list == Nav ? NavBottom : Nav).SelectedItem = null;
        string tag = (string)item.Tag;
        // The detail page survives only a return to its own section; picking any other item drops
        // it for good.
        if (_detail is not null && tag != _detailSection) _detail = null;
        Page.Content = _detail ?? PageFor(tag);
    }

    private object PageFor(string tag)
    {
        // Translate and scribe reload their settings on every visit, so changes made in settings
        // take effect when the user comes back.
        if (tag == "translate") _translator.SyncLearningMode();
        if (tag is "scribe" or "translate")
            (tag == "scribe" ? (CaptureViewModel)_scribe : _translator).ReloadSettings();
        // An unknown tag yields null, which leaves Page empty.
        return tag switch
        {
            "scribe" => _scribePage,
            "translate" => _translatorPage,
            "settings" => SettingsPage(),
            // Created once, like _scribePage, so the page keeps its state between visits.
            "help" => _help ??= new HelpPage(),
            _ => null!
        };
    }

    private UIElement SettingsPage()
    {
        // Built fresh on each call so the account state is current. With a backend the account tab
        // is AccountTab; otherwise the panel below is built here.
        var page = new SettingsPage(_app, _app.UsesBackend ? new AccountTab(_app) : AccountPanel(), _settingsTab);
        page.TabChanged += tab => _settingsTab = tab;
        return page;
    }

    /// <summary>
    /// Builds a snapshot of the sign-in state at call time; the buttons rebuild the whole settings
    /// page after they act, because nothing here updates in place.
    /// </summary>
    private UIElement AccountPanel()
    {
        var options = _app.Options;
        var panel = new StackPanel();
        void Add(UIElement e) => panel.Children.Add(e);
        // Local helper: the style is looked up with FindResource, which throws if the key is
        // missing.
        TextBlock Text(string text, string style, double top = 0) => new()
        {
            Text = text, Style = (Style)FindResource(style), Margin = new Thickness(0, top, 0, 4)
        };
        if (_app.BackendTokens is { } backend)
        {
            Add(Text("Conta do Dranomex", "Text.Lg"));
            Add(Text("Servidor: " + _app.BackendOptions.BaseUrl, "Text.Muted"));
            Add(Text(backend.Account is null ? "Ninguém conectado." : AccountSummary(), "Text.BaseStrong", 8));
            var row = new WrapPanel();
            // Two sign-in buttons come from these tuples: Google, plus a generic one whose label
            // depends on whether someone is signed in and still valid.
            foreach (var (label, provider, style) in new[]
            {
                ("Entrar com Google", SignInProvider.Google, "Btn.Primary"),
                (backend.Account is null || backend.NeedsSignIn ? "Entrar ou criar conta com e-mail" : "Entrar com outra conta", SignInProvider.Any, "Btn.Secondary")
            })
            {
                var enter = new Button { Content = label, Style = (Style)FindResource(style), Margin = new Thickness(0, 0, 8, 0) };
                enter.Click += async (_, _) =>
                {
                    // The button stays disabled to block repeated sign-in attempts. It is never
                    // re-enabled, because the page is rebuilt right after or on the next visit.
                    enter.IsEnabled = false;
                    try { await backend.SignInAsync(provider); }
                    catch (Exception ex) { MessageBox.Show(ex.Message, "Não deu para entrar", MessageBoxButton.OK, MessageBoxImage.Warning); }
                    await _app.RefreshAccountAsync();
                    // The panel's texts and buttons were captured at build time, so it is rebuilt
                    // to show the new sign-in state, unless another section was picked meanwhile.
                    if (NavBottom.SelectedItem is ListBoxItem { Tag: "settings" }) Page.Content = SettingsPage();
                };
                row.Children.Add(enter);
            }
            // Sign-out is offered only while an account is signed in.
            if (backend.Account is not null)
            {
                var signOut = new Button { Content = "Sair", Style = (Style)FindResource("Btn.Ghost"), Margin = new Thickness(0, 0, 8, 0) };
                signOut.Click += async (_, _) =>
                {
                    await backend.SignOutAsync();
                    await _app.RefreshAccountAsync();
                    if (NavBottom.SelectedItem is ListBoxItem { Tag: "settings" }) Page.Content = SettingsPage();
                };
                row.Children.Add(signOut);
            }
            var refresh = new Button { Content = "Atualizar saldo", Style = (Style)FindResource("Btn.Ghost") };
            // Only refreshes the account; the panel itself repaints when the account-changed path
            // rebuilds the settings page.
            refresh.Click += async (_, _) => await _app.RefreshAccountAsync();
            row.Children.Add(refresh);
            Add(row);
        }
        if (!_app.UsesBackend)
        {
            Add(Text("Azure AI Foundry", "Text.Lg", 24));
            Add(Text($"{options.Endpoint}  ·  entrada com a sua conta (sem chave)", "Text.Muted"));
            var t = _app.Tokens;
            Add(Text(t.Account is { } acct
                ? $"Conectado como {acct}" + (t.NeedsSignIn ? " (o login expirou: entre de novo)" : "")
                : $"Ninguém conectado. Entre com a conta pessoal ({options.LoginHint}).", "Text.BaseStrong", 8));
            var row = new WrapPanel();
            var signIn = new Button { Content = t.Account is null || t.NeedsSignIn ? "Entrar" : "Entrar com outra conta", Style = (Style)FindResource("Btn.Primary"), Margin = new Thickness(0, 0, 8, 0) };
            signIn.Click += async (_, _) =>
            {
                signIn.IsEnabled = false;
                // The worker is kicked only after a successful sign-in, since a throwing
                // SignInAsync skips it.
                try { await t.SignInAsync(); _app.Worker.Kick(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Não deu para entrar", MessageBoxButton.OK, MessageBoxImage.Warning); }
                // The page is rebuilt after both success and failure, so the button disabled above
                // comes back enabled.
                if (NavBottom.SelectedItem is ListBoxItem { Tag: "settings" }) Page.Content = SettingsPage();
            };
            row.Children.Add(signIn);
            if (t.Account is not null)
            {
                var signOut = new Button { Content = "Sair", Style = (Style)FindResource("Btn.Ghost") };
                // Sign-out here is synchronous and the page is rebuilt at once, without checking
                // which section is selected.
                signOut.Click += (_, _) => { t.SignOut(); Page.Content = SettingsPage(); };
                row.Children.Add(signOut);
            }
            Add(row);
            Add(Text($"Ao vivo: {options.LiveTranscribe}  ·  Final com falantes: {options.Diarize}  ·  Arquivo: {options.Transcribe}  ·  IA: {options.Chat}  ·  Tradução: {options.Translate}", "Text.Muted"));
        }
        return panel;
    }

    /// <summary>Saves the window's content as a PNG at twice the screen resolution,
    /// with an open options panel drawn in above its anchor.</summary>
    public void Capture(string path)
    {
        // Forces a layout pass so ActualWidth and ActualHeight are current before they size the
        // image.
        UpdateLayout();
        var content = (FrameworkElement)Content;
        // A 12-pixel margin on each side: content 1000 wide gives a 1024-wide image area.
        double width = content.ActualWidth + 24;
        double height = content.ActualHeight + 24;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle((Brush)FindResource("Brush.Bg"), null, new Rect(0, 0, width, height));
            dc.DrawRectangle(new VisualBrush(content), null, new Rect(12, 12, content.ActualWidth, content.ActualHeight));
            var open = Page.Content == _translatorPage ? _translatorPage.OpenPanel
                : Page.Content == _scribePage ? _scribePage.OpenPanel
                : null;
            if (open is { } shown)
            {
                var (popup, anchor) = shown;
                if (anchor.IsVisible)
                {
                    // The popup is placed 140 left of its anchor and above it by its own height
                    // plus 8. E.g. an anchor at (500, 600) with a 200-tall popup draws it at (372,
                    // 404) after the 12 margin.
                    var at = anchor.TransformToAncestor(content).Transform(new Point(0, 0));
                    var size = new Size(popup.ActualWidth, popup.ActualHeight);
                    dc.DrawRectangle(new VisualBrush(popup), null,
                        new Rect(new Point(12 + at.X - 140, 12 + at.Y - size.Height - 8), size));
                }
            }
        }
        // 192 DPI is twice the 96 DPI of WPF units, so a 1024×768 area becomes a 2048×1536 bitmap.
        var bitmap = new RenderTargetBitmap((int)(width * 2), (int)(height * 2), 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any existing file, and the stream is closed when the method
        // returns.
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Completes once the dispatcher reaches idle priority, after pending layout and render work,
    /// so a Capture awaited after it sees the finished screen.
    /// </summary>
    public Task WaitForRenderAsync() =>
        Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle).Task;
}
