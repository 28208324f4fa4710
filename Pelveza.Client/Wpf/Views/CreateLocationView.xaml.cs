/*
 * Hosts the location creation markup; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace Pelveza.Client.Wpf.Views;

public partial class CreateLocationView : UserControl
{
    public CreateLocationView()
    {
        InitializeComponent();
    }
}
