// Stand-in for the POS program's print job (Samba.Services.dll), a device stand-in: the POS host and
// its printers can't be had here, so printing appends the lines to a text file named after the
// printer in the POS folder (the folder this DLL lies in), where a run can read them back.
using System;
using System.IO;
using System.Linq;
using Samba.Domain.Models.Settings;

namespace Samba.Services.Implementations.PrinterModule.PrintJobs
{
    public class PrintJobCache
    {
        private readonly Printer _printer;
        private readonly string[] _lines;

        public PrintJobCache(Printer printer, object ticket, object orders, string[] lines)
        {
            _printer = printer ?? throw new ArgumentNullException(nameof(printer));
            _lines = lines ?? new string[0];
        }

        public void Print(object options)
        {
            var name = string.IsNullOrWhiteSpace(_printer.Name) ? "printer" : _printer.Name;
            var fileName = new string(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()) + ".txt";
            var folder = Path.GetDirectoryName(typeof(PrintJobCache).Assembly.Location);
            File.AppendAllLines(Path.Combine(folder, fileName), _lines);
        }
    }
}
