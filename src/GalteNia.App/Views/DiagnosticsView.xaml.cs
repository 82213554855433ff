using System.Windows.Controls;

namespace GalteNia.App.Views;

/// <summary>
/// The connection diagnostics page. Its content lives in its markup.
/// </summary>
public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView()
    {
        InitializeComponent();
    }
}
