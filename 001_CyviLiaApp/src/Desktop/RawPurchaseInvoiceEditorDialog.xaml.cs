/*
 * Edits a raw material purchase invoice bound directly to the shared main view model. The dialog
 * closes with a true result only when the view model's save reports success, and stays open
 * otherwise.
 */
using System.Windows;
using CyviLia.App.ViewModels;

namespace CyviLia.App;

public partial class RawPurchaseInvoiceEditorDialog : Window
{
    private readonly MainViewModel _viewModel;

    public RawPurchaseInvoiceEditorDialog(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (await _viewModel.SaveRawPurchaseInvoiceAsync())
        {
            DialogResult = true;
        }
    }
}
