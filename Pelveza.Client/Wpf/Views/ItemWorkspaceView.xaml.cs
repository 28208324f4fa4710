/*
 * Prints barcode labels from the item workspace. One handler takes labels for every listed item
 * and the other for the selected item. Each then awaits the institution name from the view model
 * and hands both to a shared helper, which turns them into a label sheet and saves it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Pelveza.Client.Wpf.Documents;
using Pelveza.Client.Wpf.ViewModels;

namespace Pelveza.Client.Wpf.Views;

public partial class ItemWorkspaceView : UserControl
{
    public ItemWorkspaceView()
    {
        InitializeComponent();
    }

    private async void PrintListedLabels(object sender, RoutedEventArgs e)
    {
        if (DataContext is ItemWorkspaceViewModel model)
        {
            var labels = model.LabelsForListedItems();
            var institution = await model.InstitutionForLabelsAsync();
            Save(labels, institution);
        }
    }

    private async void PrintSelectedLabel(object sender, RoutedEventArgs e)
    {
        if (DataContext is ItemWorkspaceViewModel model)
        {
            var labels = model.LabelForSelectedItem();
            var institution = await model.InstitutionForLabelsAsync();
            Save(labels, institution);
        }
    }

    private static void Save(IReadOnlyList<BarcodeLabel> labels, string institution)
    {
        // An empty list, such as when no item is selected, stops here so no blank sheet is saved,
        // though the institution lookup has already run.
        if (labels.Count == 0)
        {
            return;
        }
        DocumentSaver.Save(BarcodeLabels.Sheet(labels, institution), "Barcode labels");
    }
}
