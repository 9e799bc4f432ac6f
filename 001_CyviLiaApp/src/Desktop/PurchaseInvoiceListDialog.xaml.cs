/*
 * Lists purchase invoice summaries and passes each row's View, Edit or Delete click to a callback
 * the caller supplies. The row's invoice is taken from the clicked button's DataContext. The total
 * text also comes from a caller function. It is read once at construction and again after each
 * delete, so it can reflect whatever the delete callback changed. Edit closes the list after its
 * callback finishes, while View and Delete leave it open.
 */
using System.Windows;
using System.Windows.Controls;
using CyviLia.App.Models;

namespace CyviLia.App;

public partial class PurchaseInvoiceListDialog : Window
{
    /// <summary>
    /// Called again after every delete rather than cached, so the shown total follows the caller's
    /// current data.
    /// </summary>
    private readonly Func<string> _totalText;
    private readonly Func<PurchaseInvoiceSummary, Task> _view;
    private readonly Func<PurchaseInvoiceSummary, Task> _edit;
    private readonly Func<PurchaseInvoiceSummary, Task> _delete;

    public PurchaseInvoiceListDialog(
        string title,
        string subtitle,
        string totalLabel,
        IEnumerable<PurchaseInvoiceSummary> invoices,
        Func<string> totalText,
        Func<PurchaseInvoiceSummary, Task> view,
        Func<PurchaseInvoiceSummary, Task> edit,
        Func<PurchaseInvoiceSummary, Task> delete)
    {
        InitializeComponent();
        Title = title;
        SubtitleTextBlock.Text = subtitle;
        TotalLabelTextBlock.Text = totalLabel;
        InvoicesItemsControl.ItemsSource = invoices;
        _totalText = totalText;
        _view = view;
        _edit = edit;
        _delete = delete;
        TotalTextBlock.Text = totalText();
    }

    private async void OnViewClick(object sender, RoutedEventArgs e)
    {
        // Only a Button whose DataContext is an invoice row acts, and a click from anything else
        // does nothing.
        if (sender is Button { DataContext: PurchaseInvoiceSummary invoice })
        {
            await _view(invoice);
        }
    }

    /// <summary>
    /// The invoice opens in the editor; the list closes once the editor is done.
    /// </summary>
    private async void OnEditClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: PurchaseInvoiceSummary invoice })
        {
            await _edit(invoice);
            Close();
        }
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: PurchaseInvoiceSummary invoice })
        {
            await _delete(invoice);
            TotalTextBlock.Text = _totalText();
        }
    }
}
