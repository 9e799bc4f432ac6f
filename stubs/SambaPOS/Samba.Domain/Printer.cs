// Stand-in for the POS program's printer settings (Samba.Domain.dll): the POS host can't be had here,
// so this holds just the properties the print bridge sets by reflection.
namespace Samba.Domain.Models.Settings
{
    public class Printer
    {
        public string Name { get; set; }
        public string ShareName { get; set; }
        public int PrinterType { get; set; }
        public int CodePage { get; set; }
        public int CharsPerLine { get; set; }
        public int PageHeight { get; set; }
        public string CustomPrinterName { get; set; }
        public string CustomPrinterData { get; set; }
        public string CharReplacement { get; set; }
    }
}
