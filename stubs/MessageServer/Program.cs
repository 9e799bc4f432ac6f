// Stand-in for the POS's SignalR 2 message server, used because the POS host can't be had here.
// This is its program entry: `dotnet run --project stubs/MessageServer -- [port]` (port 9000 when
// omitted, 0 for a free one) listens on 127.0.0.1, prints where, logs what arrives, and stops on
// Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;

namespace CyviLia.Stubs.MessageServer;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var port = 9000;
        if (args.Length > 0 && (!int.TryParse(args[0], out port) || port is < 0 or > 65535))
        {
            Console.Error.WriteLine("usage: MessageServer [port]   (default 9000, 0 picks a free port)");
            return 2;
        }

        var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.TrySetResult();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stop.TrySetResult();
        });

        MessageServerStandIn server;
        try
        {
            server = await MessageServerStandIn.StartAsync(port, Console.Out);
        }
        catch (IOException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        await using var _ = server;
        Console.WriteLine($"POS message server stand-in (SignalR 2, hub \"Default\") listening on http://127.0.0.1:{server.Port}/signalr; Ctrl+C stops it.");
        await stop.Task;
        Console.WriteLine("Stopping.");
        return 0;
    }
}
