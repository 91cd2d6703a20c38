using System.Windows.Controls;

namespace TranscribeApp.Desktop.Controls;

/// <summary>
/// The small open-arc progress indicator — a circle with a live arc rotating
/// around it.
/// </summary>
public partial class Spinner : UserControl
{
    public Spinner()
    {
        InitializeComponent();
        // A resource reference, not a copy, so the arc follows later changes to the accent brush.
        SetResourceReference(ForegroundProperty, "Brush.Accent");
        // The spin starts on each load, because the rotation is bound to the visual tree being
        // live.
        Loaded += (_, _) => Motion.Spin(Rotation);
    }
}
