namespace CyviLia.Tests;

/// <summary>
/// A temporary POS folder holding the print DLL stand-ins, where each printer's lines land in
/// "&lt;printer&gt;.txt".
/// </summary>
public sealed class PosFolder : IDisposable
{
    public PosFolder(bool withDlls = true)
    {
        Path = Directory.CreateTempSubdirectory("pos-").FullName;
        if (withDlls)
        {
            foreach (var dll in new[] { "Samba.Domain.dll", "Samba.Services.dll" })
            {
                File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "SambaPOS", dll), System.IO.Path.Combine(Path, dll));
            }
        }
    }

    public string Path { get; }

    public string[] PrintedLines(string printerName)
    {
        var file = System.IO.Path.Combine(Path, printerName + ".txt");
        return File.Exists(file) ? File.ReadAllLines(file) : [];
    }

    public void Dispose() => Directory.Delete(Path, true);
}
