/*
 * Saves a shelf list when its button is clicked: the handler asks the inventory view model for the
 * document and passes it to the saver.
 */
using System.Windows;
using System.Windows.Controls;
using Pelveza.Client.Wpf.Documents;
using Pelveza.Client.Wpf.ViewModels;

namespace Pelveza.Client.Wpf.Views;

public partial class InventoryWorkspaceView : UserControl
{
    public InventoryWorkspaceView()
    {
        InitializeComponent();
    }

    private void GenerateShelfList(object sender, RoutedEventArgs e)
    {
        // A click with any other data context does nothing.
        if (DataContext is not InventoryWorkspaceViewModel model)
        {
            return;
        }
        DocumentSaver.Save(model.DocumentShelfList(), "Shelf list");
    }
}
