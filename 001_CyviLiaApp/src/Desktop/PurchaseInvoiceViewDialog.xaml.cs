/*
 * Binds an invoice's details to the window and shows its total as the sum of each line's quantity
 * times unit price, each line rounded to two decimals.
 */
using System.Windows;
using CyviLia.App.Models;

namespace CyviLia.App;

public partial class PurchaseInvoiceViewDialog : Window
{
    public PurchaseInvoiceViewDialog(PurchaseInvoiceDetails details)
    {
        InitializeComponent();
        Title = $"Faktura #{details.Id}";
        DataContext = details;
        // For example, 3 × 1.235 = 3.705, which rounds half to even and adds 3.70.
        TotalTextBlock.Text = details.Lines.Sum(line => decimal.Round(line.Quantity * line.UnitPrice, 2)).ToString("0.00");
    }
}
