using System.Windows;
using System.Windows.Controls;

namespace GalteNia.App.Views;

/// <summary>
/// The first run explained, for whoever has never done a recovery: the
/// connection, the one rule that is hard to take back, and where the files
/// end up.
/// </summary>
public partial class OnboardingDialog : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The dialog's content lives entirely in its markup. This only loads it.
    /// </summary>
    public OnboardingDialog()
    {
        InitializeComponent();
    }
}
