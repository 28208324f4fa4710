/*
 * Keeps the administration view model's two passphrase properties in step with their boxes: each
 * change handler copies the box's current Password into the matching property.
 */
using System.Windows;
using System.Windows.Controls;
using Pelveza.Client.Wpf.ViewModels;

namespace Pelveza.Client.Wpf.Views;

public partial class AdministrationWorkspaceView : UserControl
{
    public AdministrationWorkspaceView()
    {
        InitializeComponent();
    }

    private void NewPassphraseChanged(object sender, RoutedEventArgs e)
    {
        // Without that view model as the data context, such as before one is set, the change is
        // dropped and nothing is stored.
        if (DataContext is not AdministrationWorkspaceViewModel model)
        {
            return;
        }
        model.NewPassphrase = NewPassphraseBox.Password;
    }

    private void FirstPassphraseChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AdministrationWorkspaceViewModel model)
        {
            return;
        }
        model.IssueFirstPassphrase = FirstPassphraseBox.Password;
    }
}
