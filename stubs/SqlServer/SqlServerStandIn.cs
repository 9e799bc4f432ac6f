// Stand-in for SQL Server (the POS database), used here because no SQL Server can be had on this machine:
// a TDS server on 127.0.0.1 that Microsoft.Data.SqlClient connects to, running each statement on a SQLite file
// (see TSqlTranslator for the T-SQL it understands). Tests start it in-process; Program.cs runs it as a program.
using System.Net;
using System.Net.Sockets;

namespace CyviLia.Stubs.SqlServer;

public sealed class SqlServerStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _databaseFile;
    private readonly List<(TdsConnection Connection, Thread Thread)> _clients = [];
    private readonly Thread _acceptThread;
    private volatile bool _stopped;

    private SqlServerStandIn(TcpListener listener, string databaseFile)
    {
        _listener = listener;
        _databaseFile = databaseFile;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "SQL Server stand-in on " + Port };
        _acceptThread.Start();
    }

    /// <summary>Starts listening on 127.0.0.1:port (0 = a free port); creates the POS tables when the file is new.</summary>
    public static SqlServerStandIn Start(string databaseFile, int port = 0)
    {
        var file = Path.GetFullPath(databaseFile);
        if (!File.Exists(file) || new FileInfo(file).Length == 0)
        {
            using var stream = typeof(SqlServerStandIn).Assembly.GetManifestResourceStream("schema.sql")!;
            using var session = new SqliteSession(file);
            session.RunScript(new StreamReader(stream).ReadToEnd());
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return new SqlServerStandIn(listener, file);
    }

    public int Port { get; }

    public string ConnectionString =>
        $"Data Source=127.0.0.1,{Port};Initial Catalog=SambaPOS5;User ID=sa;Password=stand-in;Encrypt=false;TrustServerCertificate=true";

    /// <summary>Stops listening and closes every client connection.</summary>
    public void Dispose()
    {
        _stopped = true;
        _listener.Stop();
        List<(TdsConnection Connection, Thread Thread)> clients;
        lock (_clients) clients = [.. _clients];
        foreach (var (connection, _) in clients) connection.Close();
        foreach (var (_, thread) in clients) thread.Join(2000);
        _acceptThread.Join(2000);
    }

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            Socket socket;
            try { socket = _listener.AcceptSocket(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            socket.NoDelay = true;
            var connection = new TdsConnection(socket, _databaseFile);
            var thread = new Thread(connection.Run) { IsBackground = true, Name = "TDS reader" };
            lock (_clients)
            {
                _clients.RemoveAll(x => !x.Thread.IsAlive && x.Thread.ThreadState != ThreadState.Unstarted);
                _clients.Add((connection, thread));
            }
            thread.Start();
        }
    }
}
