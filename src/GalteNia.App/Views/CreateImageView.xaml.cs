using System.Windows.Controls;

namespace GalteNia.App.Views;

/// <summary>
/// The dialog that images a drive. Its content lives in its markup.
/// </summary>
public partial class CreateImageView : UserControl
{
    public CreateImageView()
    {
        InitializeComponent();
    }
}
