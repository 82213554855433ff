using System.Windows.Controls;

namespace GalteNia.App.Views;

/// <summary>
/// The dialog shown while the agent exports on the phone. Its content lives in its markup.
/// </summary>
public partial class AgentWaitView : UserControl
{
    public AgentWaitView()
    {
        InitializeComponent();
    }
}
