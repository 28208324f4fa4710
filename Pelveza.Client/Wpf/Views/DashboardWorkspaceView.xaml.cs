/*
 * Hosts the dashboard workspace markup; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace Pelveza.Client.Wpf.Views;

public partial class DashboardWorkspaceView : UserControl
{
    public DashboardWorkspaceView()
    {
        InitializeComponent();
    }
}
