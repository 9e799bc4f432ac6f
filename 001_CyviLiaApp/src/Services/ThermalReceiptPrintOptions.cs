namespace CyviLia.App.Services
{
    /// <summary>
    /// Thermal baskı genişliği (karakter/satır) ve sayfa yüksekliği.
    /// </summary>
    internal sealed record ThermalReceiptPrintOptions(int CharsPerLine, int PageHeight);
}
