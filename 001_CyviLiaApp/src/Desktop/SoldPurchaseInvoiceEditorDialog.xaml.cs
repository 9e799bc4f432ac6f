/*
 * Edits a sold product purchase invoice bound to the shared main view model, with the product
 * column's choices taken from its PurchaseProductOptions. The dialog closes with a true result
 * only when the view model's save succeeds.
 */
using System.Windows;
using CyviLia.App.ViewModels;

namespace CyviLia.App;

public partial class SoldPurchaseInvoiceEditorDialog : Window
{
    private readonly MainViewModel _viewModel;

    public SoldPurchaseInvoiceEditorDialog(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        ProductColumn.ItemsSource = viewModel.PurchaseProductOptions;
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (await _viewModel.SavePurchaseInvoiceAsync())
        {
            DialogResult = true;
        }
    }
}
