// Stand-in for SQL Server (the POS database), used here because no SQL Server can be had on this machine.
// Runs the stand-in as a program: dotnet run --project stubs/SqlServer -- <port> <database-file>
// It creates the POS tables when the file is new and listens on 127.0.0.1:<port> until it is killed.
using CyviLia.Stubs.SqlServer;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: SqlServerStandIn <port> <database-file>");
    return 2;
}

using var server = SqlServerStandIn.Start(args[1], port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, database {Path.GetFullPath(args[1])}");
Thread.Sleep(Timeout.Infinite);
return 0;
