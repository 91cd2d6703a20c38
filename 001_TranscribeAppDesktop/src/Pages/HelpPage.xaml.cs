using System.Windows.Controls;

namespace TranscribeApp.Desktop.Pages;

/// <summary>Help page: static layout, no view-model needed.</summary>
public partial class HelpPage : UserControl
{
    /// <summary>
    /// No DataContext is set; bindings here resolve only to inherited context.
    /// </summary>
    public HelpPage()
    {
        InitializeComponent();
    }
}
