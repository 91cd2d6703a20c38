/*
 * A panel that shows exactly one of four layers (empty, running, done, failed) chosen by State,
 * and fills its texts from the other dependency properties. Every property shares the Changed
 * callback, so setting any of them reruns Update and redraws the whole panel; Loaded also calls
 * Update, because default values never fire a change callback. The generate button only raises
 * GenerateRequested for the host to handle, and the copy button puts Result on the clipboard.
 */
using System.Windows;
using System.Windows.Controls;

namespace TranscribeApp.Desktop.Controls;

/// <summary>Painel com o resultado de uma ação de IA: vazio, gerando, pronto ou com falha.</summary>
public partial class AiActionPanel : UserControl
{
    private static readonly PropertyChangedCallback Changed = (d, _) => ((AiActionPanel)d).Update();

    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(AiPanelState), typeof(AiActionPanel), new PropertyMetadata(AiPanelState.Empty, Changed));
    public static readonly DependencyProperty ResultProperty = DependencyProperty.Register(
        nameof(Result), typeof(string), typeof(AiActionPanel), new PropertyMetadata("", Changed));
    public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register(
        nameof(Error), typeof(string), typeof(AiActionPanel), new PropertyMetadata("Não deu para gerar agora.", Changed));
    public static readonly DependencyProperty EmptyMessageProperty = DependencyProperty.Register(
        nameof(EmptyMessage), typeof(string), typeof(AiActionPanel),
        new PropertyMetadata("Escolha uma ação acima: resumo, tarefas, citações… ou pergunte o que quiser sobre a conversa.", Changed));
    public static readonly DependencyProperty GenerateLabelProperty = DependencyProperty.Register(
        nameof(GenerateLabel), typeof(string), typeof(AiActionPanel), new PropertyMetadata("", Changed));

    public AiPanelState State
    {
        get => (AiPanelState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public string EmptyMessage
    {
        // A null value reads back as "", so Update can use Length and assign text without null
        // checks.
        get => (string)GetValue(EmptyMessageProperty) ?? "";
        set => SetValue(EmptyMessageProperty, value);
    }

    public string GenerateLabel
    {
        get => (string)GetValue(GenerateLabelProperty) ?? "";
        set => SetValue(GenerateLabelProperty, value);
    }

    /// <summary>O botão de gerar foi acionado.</summary>
    public event EventHandler? GenerateRequested;

    public string Result
    {
        get => (string)GetValue(ResultProperty) ?? "";
        set => SetValue(ResultProperty, value);
    }

    public string Error
    {
        get => (string)GetValue(ErrorProperty) ?? "";
        set => SetValue(ErrorProperty, value);
    }

    public AiActionPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => Update();
    }

    private void OnGenerate(object sender, RoutedEventArgs e)
    {
        GenerateRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // If the clipboard is held by another process the copy silently does nothing instead of
        // crashing the panel.
        try { Clipboard.SetText(Result); }
        catch (System.Runtime.InteropServices.COMException) { /* clipboard busy */ }
    }

    private void Update()
    {
        EmptyMessageText.Text = EmptyMessage;
        GenerateButton.Content = GenerateLabel;
        // GenerateLabel defaults to "", so the button stays hidden until the host sets a non-empty
        // label.
        GenerateButton.Visibility = GenerateLabel.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        EmptyText.Visibility = Show(AiPanelState.Empty);
        Running.Visibility = Show(AiPanelState.Running);
        Done.Visibility = Show(AiPanelState.Done);
        Failed.Visibility = Show(AiPanelState.Failed);
        ResultText.Text = Result;
        ErrorText.Text = Error;

        // Each skeleton is stopped on every Update and restarted only while Running, so switching
        // to any other state leaves all three still. The last Breathe argument differs per bar (0,
        // 0.15, 0.3).
        var skeletons = new[] { Sk1, Sk2, Sk3 };
        for (int i = 0; i < skeletons.Length; i++)
        {
            Motion.Stop(skeletons[i]);
            if (State == AiPanelState.Running)
                Motion.Breathe(skeletons[i], 0.5, 1.0, 0.8, i * 0.15);
        }
    }

    /// <summary>
    /// Used once per layer, so exactly the layer matching State is Visible.
    /// </summary>
    private Visibility Show(AiPanelState state) => State == state ? Visibility.Visible : Visibility.Collapsed;
}
