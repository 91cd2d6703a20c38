using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TranscribeApp.Core;
using TranscribeApp.Core.Backend;
using TranscribeApp.Desktop.Services;
using WinUserControl = System.Windows.Controls.UserControl;

namespace TranscribeApp.Desktop.Pages;

/// <summary>
/// A conta: quem é, quanto falta de minutos e tradução, o que o plano inclui e o que
/// teria de ser comprado fora do assinado.
/// O aplicativo só pede o acesso, não escolhe o plano nem cobra: isso acontece na
/// página. A conexão com o servidor nunca é mostrada.
/// </summary>
public partial class AccountTab : WinUserControl
{
    private readonly AppServices _app;

    // O número do remanescente é saldo de verdade: números em pt-BR, sempre.
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public AccountTab(AppServices app)
    {
        _app = app;
        InitializeComponent();
        // Subscribing on Loaded and removing on Unloaded keeps the service from calling a tab that
        // is off-screen. Each reopen also redraws.
        Loaded += (_, _) => { _app.AccountChanged += OnAccountChanged; Show(); };
        Unloaded += (_, _) => _app.AccountChanged -= OnAccountChanged;
    }

    // Pode disparar de uma thread que não é a da interface.
    void OnAccountChanged() =>
        Dispatcher.BeginInvoke(Show);

    void Show()
    {
        var provider = _app.BackendTokens;
        var account = _app.Account;
        // Email comes from the account first, then the provider. The name falls back to the email,
        // then to a fixed label.
        var email = account?.Email ?? provider?.Account;
        var name = provider?.DisplayName ?? email ?? "Conta do Dranomex";

        // A blank or whitespace-only name shows "?".
        Initial.Text = name.Trim().Length > 0 ? name.Trim()[..1].ToUpper(PtBr) : "?";
        NameText.Text = name;
        EmailText.Text = email ?? "";
        // The email is hidden when it equals the name, so the same text is not shown twice.
        EmailText.Visibility = email is null || email == name ? Visibility.Collapsed : Visibility.Visible;
        MethodText.Text = provider?.SignInMethod is { } method ? $"Conectado com {method}" : "";

        // Without an account, only the header and Problem say anything: the plan, the numbers,
        // the bar and the cards of an account shown before are cleared.
        if (account is null)
        {
            Problem.Text = _app.AccountProblem ?? "Carregando a sua conta…";
            Problem.Visibility = Visibility.Visible;
            PlanText.Text = RemainingText.Text = IncludedText.Text = UsedText.Text = RenewText.Text = "";
            LiveText.Text = TranslateText.Text = BalanceNote.Text = "";
            UpgradeCard.Visibility = ManageCard.Visibility = Visibility.Collapsed;
            System.Windows.Data.BindingOperations.ClearBinding(UsedBar, FrameworkElement.WidthProperty);
            return;
        }
        Problem.Visibility = Visibility.Collapsed;

        PlanText.Text = account.PlanName;
        // Premium é o maior plano: não tem nada para comprar.
        UpgradeCard.Visibility = account.IsPaid ? Visibility.Collapsed : Visibility.Visible;
        ManageCard.Visibility = account.Subscribed ? Visibility.Visible : Visibility.Collapsed;

        // Missing numbers count as 0. Used is derived when absent: included 100 and remaining 30
        // give 70, and never less than 0.
        var remaining = account.RemainingCredits ?? 0;
        var included = account.IncludedCredits ?? 0;
        var used = account.UsedCredits ?? Math.Max(0, included - remaining);
        RemainingText.Text = remaining.ToString("N2", PtBr);
        IncludedText.Text = $"de {included.ToString("N2", PtBr)} créditos";
        UsedText.Text = $"{used.ToString("N2", PtBr)} usados";
        RenewText.Text = account.RenewsAt is { } renews ? $"renova {renews.ToLocalTime():dd/MM} às {renews.ToLocalTime():HH:mm}" : "";
        // Clamped to 0..1: 70 of 100 gives 0.7, and 120 of 100 gives 1. Included 0 leaves the bar
        // empty and avoids dividing by zero. The binding is rebuilt on each Show with the new
        // fraction.
        var fraction = included > 0 ? (double)Math.Clamp(used / included, 0m, 1m) : 0d;
        // A parte usada é uma fração da largura do trilho, que o XAML desenha; a largura
        // não pode ser fixa, porque o que preenche o resto da página é a janela.
        UsedBar.SetBinding(FrameworkElement.WidthProperty,
            new System.Windows.Data.Binding("ActualWidth")
            {
                Source = UsedBar.Parent,
                Converter = new ScaleConverter(fraction),
            });

        LiveText.Text = Duration(account.RemainingLiveSeconds);
        TranslateText.Text = Duration(account.RemainingTranslateSeconds);
        BalanceNote.Text = "";
        // Premium ilimitado: os números deixam de fazer sentido. Resumo, tarefa e
        // pergunta também nunca tiveram limite, com ou sem plano.
        if (account.Unlimited)
        {
            // Overrides the numbers set above. TranslateText keeps its duration.
            RemainingText.Text = "Ilimitado";
            IncludedText.Text = "transcrição, com uso justo";
            UsedText.Text = "";
            LiveText.Text = "Ilimitado";
            BalanceNote.Text = "Transcrição ilimitada e 20 horas de tradução por mês. "
                + "Resumos, tarefas e perguntas à IA não contam.";
        }
    }

    // Converte uma fração em largura da trilha, acompanhando o tamanho da janela.
    private sealed class ScaleConverter : System.Windows.Data.IValueConverter
    {
        private readonly double _factor;
        public ScaleConverter(double factor) => _factor = factor;
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is double d ? Math.Max(0, d * _factor) : 0d;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// async void handler; OpenBillingAsync catches its own failures.
    /// </summary>
    private async void OnSubscribe(object sender, RoutedEventArgs e) =>
        await OpenBillingAsync(b => b.CheckoutUrlAsync("pro"), SubscribeButton);

    private async void OnManage(object sender, RoutedEventArgs e) =>
        await OpenBillingAsync(b => b.PortalUrlAsync(), sender as Button);

    private async Task OpenBillingAsync(Func<BackendClient, Task<Uri>> page, Button? button)
    {
        var client = _app.Backend;
        // With no backend client, the click does nothing.
        if (client is null) return;
        if (button is not null) button.IsEnabled = false;
        try
        {
            // UseShellExecute lets Windows open the URL in the default browser.
            Process.Start(new ProcessStartInfo((await page(client)).ToString()) { UseShellExecute = true });

            // A página assina no navegador e volta atrás de um pedido novo. Sem isso
            // esta janela continua dizendo "Sem plano" até apertar Atualizar — e quem
            // clica no botão fica achando que a assinatura falhou.
            if (Application.Current.MainWindow is { } window)
                window.Activated += RefreshOnce;
        }
        catch (Exception ex) { AppLog.Write($"conta: não consegui abrir o pagamento ({ex.Message})"); }
        finally { if (button is not null) button.IsEnabled = true; }
    }

    private async void RefreshOnce(object? sender, EventArgs e)
    {
        // Unsubscribes first, so each billing click causes a single refresh on the next
        // activation.
        if (sender is Window window)
            window.Activated -= RefreshOnce;
        await _app.RefreshAccountAsync();
    }

    // Quanto tempo ficou: segundos, humanizado. '—' se o plano não sabe o número.
    private static string Duration(int? seconds)
    {
        if (seconds is not { } s) return "—";
        var t = TimeSpan.FromSeconds(s);
        // For example, 5400 s gives "1 h 30 min", and 59 s gives "0 min".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{t.Minutes} min";
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await _app.RefreshAccountAsync();

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        var provider = _app.BackendTokens;
        // With no provider there is nothing to sign out. The refresh after sign-out makes the page
        // show the signed-out state.
        if (provider is null) return;
        await provider.SignOutAsync();
        await _app.RefreshAccountAsync();
    }
}
