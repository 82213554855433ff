/*
 * Only loads the view's markup; no further behaviour is defined.
 */
using System.Windows.Controls;

namespace GalteNia.App.Views;

public partial class ReportsView {
    public ReportsView() => InitializeComponent();
}
