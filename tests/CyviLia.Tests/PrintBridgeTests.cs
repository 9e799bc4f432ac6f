/*
 * Launches the SambaPrintBridge executable as a child process, directly on Windows and through
 * mono elsewhere. A JSON request file is its only argument. Tests check its exit code, standard
 * output and error, and the lines written per printer in a PosFolder.
 */
using System.Diagnostics;
using System.Text.Json;

namespace CyviLia.Tests;

public class PrintBridgeTests
{
    private static (int ExitCode, string Output, string Error) RunBridge(params string[] arguments)
    {
        var bridge = Path.Combine(AppContext.BaseDirectory, "SambaPrintBridge.exe");
        var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(bridge) : new ProcessStartInfo("mono") { ArgumentList = { bridge } };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        // Standard output is read asynchronously while standard error is read to the end. Draining
        // both pipes keeps a full pipe from blocking the child before WaitForExit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    private static string WriteRequest(object request)
    {
        // A GUID in the file name keeps concurrent requests apart.
        var path = Path.Combine(Path.GetTempPath(), $"print-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(request));
        return path;
    }

    [Fact]
    public void PrintsPlainAndHtmlContentAsNormalisedLines()
    {
        using var pos = new PosFolder();
        // The output drops blank and whitespace-only lines, and the trailing CRLF adds no line.
        var plain = WriteRequest(new { SambaDirectory = pos.Path, PrinterName = "Kitchen", Content = "MASA 5\r\n\r\n1 x Cay\r\n   \r\nCEM 2.00\r\n" });
        // For HTML, whitespace between tags disappears and each remaining line is trimmed.
        var html = WriteRequest(new { SambaDirectory = pos.Path, PrinterName = "Bar", Content = "<table>\n  <tr>  <td>Cay</td>   <td>2.00</td> </tr>\n\n</table>" });

        var plainRun = RunBridge(plain);
        var htmlRun = RunBridge(html);

        Assert.Equal((0, "{\"ok\":true}"), (plainRun.ExitCode, plainRun.Output.Trim()));
        Assert.Equal(0, htmlRun.ExitCode);
        Assert.Equal(["MASA 5", "1 x Cay", "CEM 2.00"], pos.PrintedLines("Kitchen"));
        Assert.Equal(["<table>", "<tr><td>Cay</td><td>2.00</td></tr>", "</table>"], pos.PrintedLines("Bar"));
    }

    [Fact]
    public void FailsWithTheReasonWhenTheFolderLacksTheDllsOrNoRequestIsGiven()
    {
        using var pos = new PosFolder(withDlls: false);
        var request = WriteRequest(new { SambaDirectory = pos.Path, PrinterName = "Kitchen", Content = "x" });

        var missing = RunBridge(request);
        var noArgument = RunBridge();

        // Both a folder without DLLs and a missing argument end with exit code 2 and a reason on
        // standard error.
        Assert.Equal(2, missing.ExitCode);
        Assert.Contains("print DLL files were not found", missing.Error);
        Assert.Equal(2, noArgument.ExitCode);
        Assert.Contains("Request file argument is required", noArgument.Error);
    }
}
