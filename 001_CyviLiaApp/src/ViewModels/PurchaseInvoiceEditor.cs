using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CyviLia.App.Models;

namespace CyviLia.App.ViewModels;

/// <summary>
/// What the invoice line inputs offer to the invoice being edited.
/// </summary>
public interface IPurchaseInvoiceLineInput
{
    decimal LineTotal { get; }

    bool TryCreateDraft(out PurchaseInvoiceLineDraft draft);
}

/// <summary>
/// The invoice being edited: firm, date and lines, with a total that follows every line.
/// </summary>
public sealed class PurchaseInvoiceEditor<TLine> : ObservableObject
    where TLine : ObservableObject, IPurchaseInvoiceLineInput, new()
{
    private string firmName = string.Empty;

    private DateTime invoiceDate = DateTime.Now;

    public PurchaseInvoiceEditor(PurchaseInvoiceKind kind)
    {
        Kind = kind;
        Lines.CollectionChanged += OnLinesChanged;
    }

    public PurchaseInvoiceKind Kind { get; }

    /// <summary>
    /// Null for a new invoice.
    /// </summary>
    public int? Id { get; private set; }

    public string FirmName
    {
        get => firmName;
        set => SetProperty(ref firmName, value);
    }

    public DateTime InvoiceDate
    {
        get => invoiceDate;
        set => SetProperty(ref invoiceDate, value);
    }

    public ObservableCollection<TLine> Lines { get; } = new();

    public decimal Total => Lines.Sum(line => line.LineTotal);

    public string TotalText => Total.ToString("0.00");

    public void Reset(int? id, string firm, DateTime date, IEnumerable<TLine> lines)
    {
        Id = id;
        OnPropertyChanged(nameof(Id));
        FirmName = firm;
        InvoiceDate = date;
        // Clearing raises no removal of the old lines, so they are let go here.
        foreach (var line in Lines)
        {
            line.PropertyChanged -= OnLineChanged;
        }

        Lines.Clear();
        foreach (var line in lines)
        {
            Lines.Add(line);
        }
    }

    /// <summary>
    /// Null, with the reason in message, when a line is not complete.
    /// </summary>
    public PurchaseInvoiceDraft? TryCreateDraft(out string message)
    {
        message = string.Empty;
        var drafts = new List<PurchaseInvoiceLineDraft>();
        for (var index = 0; index < Lines.Count; index++)
        {
            if (!Lines[index].TryCreateDraft(out var draft))
            {
                message = $"{index + 1}. setir duzgun deyil: mehsul, miqdar ve qiymeti yoxlayin.";
                return null;
            }

            drafts.Add(draft);
        }

        return new PurchaseInvoiceDraft(Id, Kind, FirmName.Trim(), InvoiceDate, drafts);
    }

    private void OnLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var line in e.NewItems?.OfType<TLine>() ?? [])
        {
            line.PropertyChanged += OnLineChanged;
        }

        foreach (var line in e.OldItems?.OfType<TLine>() ?? [])
        {
            line.PropertyChanged -= OnLineChanged;
        }

        OnTotalChanged();
    }

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IPurchaseInvoiceLineInput.LineTotal))
        {
            OnTotalChanged();
        }
    }

    private void OnTotalChanged()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalText));
    }
}
