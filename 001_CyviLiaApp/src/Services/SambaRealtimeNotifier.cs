/*
 * Pushes change notices to a local message server and to an optional mobile realtime hub, and
 * relays messages heard from that server back to the hub and to an optional callback. Each
 * outgoing notice becomes a string "key:<COMMAND>value" and goes to candidate ports. Those ports
 * come from two local settings files plus two fixed ports. A send first uses a kept SignalR hub
 * connection for that port and, if that fails, a one-shot SignalR HTTP negotiate and send pair.
 * StartListeningAsync launches a loop that rereads the ports every ten seconds and keeps one
 * connected listener per port. Heard updates are parsed, this instance's own echoes are dropped by
 * client key, and the rest are mapped to mobile events.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNet.SignalR.Client;

namespace CyviLia.App.Services
{
    /// <summary>
    /// One instance owns a single client key, which it uses both to tag its own outgoing messages
    /// and to recognise them when the server echoes them back.
    /// </summary>
    public sealed class SambaRealtimeNotifier : ISambaRealtimeNotifier
    {
        /// <summary>
        /// Fallback port. With the port below it, this is added on every port read, so the
        /// candidate list always holds at least these two entries.
        /// </summary>
        private const int DefaultMessageServerPort = 9000;
        private const int LegacyLocalSettingsPort = 8080;
        /// <summary>
        /// Wait between listener refresh passes; a listener whose connect failed is retried after
        /// this gap.
        /// </summary>
        private static readonly TimeSpan ListenerRefreshInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Used only by the listener's connect; the sending connection's start is not limited by
        /// it.
        /// </summary>
        private static readonly TimeSpan SignalrConnectTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// JSON file read for a "Port" number; it is read first, so its port heads the candidate
        /// list.
        /// </summary>
        private const string MessageServerSettingsPath = @"C:\ProgramData\SambaPOS\SambaPOS5\MessagingServerPort.dat";
        private const string SambaSettingsPath = SambaSettingsService.DefaultSettingsPath;
        /// <summary>
        /// Hub list passed to both the negotiate and send URLs; it names the "Default" hub that
        /// both connection classes also proxy.
        /// </summary>
        private const string SignalrConnectionData = "[{\"name\":\"Default\"}]";
        private static readonly HttpClient HttpClient = new(new HttpClientHandler { UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(2)
        };

        /// <summary>
        /// Unique per instance. It is prefixed to every outgoing message, sent in pong replies, and
        /// compared case-insensitively with incoming sender keys.
        /// </summary>
        private readonly string _clientKey = $"CyviLia-{Guid.NewGuid():N}";
        /// <summary>
        /// Sending connections keyed by port, guarded by locking this dictionary itself; entries
        /// are created on first use and reused afterwards.
        /// </summary>
        private readonly Dictionary<int, SambaMessageServerConnection> _connections = new();
        /// <summary>
        /// Guards _listeners, _listenerCancellation and _listenerTask.
        /// </summary>
        private readonly object _listenerSync = new();
        /// <summary>
        /// One listener per port, added by the refresh loop and emptied only by StopListeningAsync.
        /// </summary>
        private readonly Dictionary<int, SambaMessageServerListener> _listeners = new();
        /// <summary>
        /// Optional. When null, StartListeningAsync does nothing and publishing is skipped, but
        /// messages to the POS ports are still sent.
        /// </summary>
        private readonly IMobileRealtimeHub? _mobileRealtimeHub;
        /// <summary>
        /// Optional callback for each event decoded from an incoming server message; its exceptions
        /// are swallowed.
        /// </summary>
        private readonly Func<MobileRealtimeEvent, CancellationToken, Task>? _incomingMobileEventHandler;
        /// <summary>
        /// Set together with _listenerTask while a loop exists; both are cleared under the lock by
        /// StopListeningAsync.
        /// </summary>
        private CancellationTokenSource? _listenerCancellation;
        private Task? _listenerTask;

        public SambaRealtimeNotifier(IMobileRealtimeHub? mobileRealtimeHub = null, Func<MobileRealtimeEvent, CancellationToken, Task>? incomingMobileEventHandler = null)
        {
            _mobileRealtimeHub = mobileRealtimeHub;
            _incomingMobileEventHandler = incomingMobileEventHandler;
        }

        /// <summary>
        /// Returns at once while the loop runs in the background. Further calls are no-ops while a
        /// loop exists, until StopListeningAsync clears it.
        /// </summary>
        public Task StartListeningAsync(CancellationToken cancellationToken)
        {
            if (_mobileRealtimeHub is null)
            {
                return Task.CompletedTask;
            }

            lock (_listenerSync)
            {
                if (_listenerTask is not null)
                {
                    return Task.CompletedTask;
                }

                // Linked, so either the caller's token or StopListeningAsync ends the loop.
                _listenerCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var listenerToken = _listenerCancellation.Token;
                // The loop runs on the thread pool with no token on Task.Run itself, so a
                // cancelled caller token cannot stop the task from being scheduled. Cancellation
                // reaches the loop only through the linked token, taken here so that a stop or a
                // new start before the loop begins cannot swap it.
                _listenerTask = Task.Run(() => RunMessageServerListenerAsync(listenerToken), CancellationToken.None);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes the state out under the lock and does the cancel and await outside it, because
        /// await cannot run inside a lock block.
        /// </summary>
        public async Task StopListeningAsync()
        {
            CancellationTokenSource? cancellation;
            Task? listenerTask;
            lock (_listenerSync)
            {
                cancellation = _listenerCancellation;
                listenerTask = _listenerTask;
                _listenerCancellation = null;
                _listenerTask = null;
            }

            // Nothing was started, or another stop call already took the state.
            if (cancellation is null)
            {
                return;
            }

            // Errors from cancelling or from the loop are ignored; the finally block always
            // disposes the token source and every listener.
            try
            {
                cancellation.Cancel();
                if (listenerTask is not null)
                {
                    await listenerTask.ConfigureAwait(false);
                }
            }
            catch
            {
            }
            finally
            {
                cancellation.Dispose();
                // Runs after the loop task has finished, so that loop cannot add a listener after
                // the map is cleared.
                StopMessageServerListeners();
            }
        }

        /// <summary>
        /// Sends RESET_ENTITIES and then TICKET_REFRESH to every port; failures are swallowed. For
        /// ticket 42 the second message is "CyviLia-&lt;guid&gt;:&lt;TICKET_REFRESH&gt;42". A
        /// ticketChanged event is published last.
        /// </summary>
        public async Task NotifyTicketChangedAsync(int ticketId, CancellationToken cancellationToken)
        {
            await SendBestEffortAsync("RESET_ENTITIES", "0", cancellationToken);
            await SendBestEffortAsync("TICKET_REFRESH", ticketId.ToString(System.Globalization.CultureInfo.InvariantCulture), cancellationToken);
            await PublishMobileEventAsync(new MobileRealtimeEvent(
                "ticketChanged",
                TicketId: ticketId,
                AccountId: null,
                State: null), cancellationToken);
        }

        public async Task NotifyWorkPeriodChangedAsync(bool isOpen, CancellationToken cancellationToken)
        {
            await SendBestEffortAsync("WORKPERIOD_REFRESH", isOpen ? "1" : "0", cancellationToken);
            // Sends RESET_ENTITIES, a TICKET_REFRESH with ticket 0 and a ticketChanged event for
            // ticket 0, all before the work-period event is published.
            await NotifyTicketChangedAsync(0, cancellationToken);
            await PublishMobileEventAsync(new MobileRealtimeEvent(
                "workPeriodChanged",
                TicketId: null,
                AccountId: null,
                State: isOpen ? "started" : "ended"), cancellationToken);
        }

        public async Task NotifyProductsChangedAsync(CancellationToken cancellationToken)
        {
            await SendBestEffortAsync("RESET_PRODUCTS", "0", cancellationToken);
            await PublishMobileEventAsync(new MobileRealtimeEvent(
                "productsChanged",
                TicketId: null,
                AccountId: null,
                State: null), cancellationToken);
        }

        public async Task NotifyEntitiesChangedAsync(CancellationToken cancellationToken)
        {
            await SendBestEffortAsync("RESET_ENTITIES", "0", cancellationToken);
            await PublishMobileEventAsync(new MobileRealtimeEvent(
                "entitiesChanged",
                TicketId: null,
                AccountId: null,
                State: null), cancellationToken);
        }

        /// <summary>
        /// Gives the same mobile event as NotifyServerCacheChangedAsync; only the server command
        /// differs.
        /// </summary>
        public async Task NotifyCacheChangedAsync(CancellationToken cancellationToken)
        {
            await SendBestEffortAsync("RESET_CACHE", "0", cancellationToken);
            await PublishMobileEventAsync(new MobileRealtimeEvent(
                "cacheChanged",
                TicketId: null,
                AccountId: null,
                State: null), cancellationToken);
        }

        public async Task NotifyServerCacheChangedAsync(CancellationToken cancellationToken)
        {
            // The value is empty, so the message ends right after the closing bracket, as in
            // "key:<RESET_SERVER_CACHE>".
            await SendBestEffortAsync("RESET_SERVER_CACHE", string.Empty, cancellationToken);
            await PublishMobileEventAsync(new MobileRealtimeEvent(
                "cacheChanged",
                TicketId: null,
                AccountId: null,
                State: null), cancellationToken);
        }

        /// <summary>
        /// Unlike the notify methods, failures reach the caller: the message goes to the first port
        /// that accepts it, and no mobile event is published.
        /// </summary>
        public async Task SendActionMessageAsync(string message, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new ArgumentException("SambaPOS action message bos ola bilmez.", nameof(message));
            }

            await SendRequiredAsync("ACTION_MESSAGE", message, cancellationToken);
        }

        /// <summary>
        /// All ports are sent to in parallel, and each port handles its own failure. The outer
        /// catch covers port reading and cancellation, so this method never throws.
        /// </summary>
        private async Task SendBestEffortAsync(string command, string value, CancellationToken cancellationToken)
        {
            try
            {
                var rawMessage = $"{_clientKey}:<{command}>{value}";
                var ports = await ReadMessageServerPortsAsync(cancellationToken);
                await Task.WhenAll(ports.Select(port => SendMessageServerMessageBestEffortAsync(port, rawMessage, cancellationToken)));
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Ports are tried one at a time in list order, and the first success returns. With ports
        /// [5000, 9000, 8080], where 5000 fails and 9000 accepts, port 8080 is never tried.
        /// </summary>
        private async Task SendRequiredAsync(string command, string value, CancellationToken cancellationToken)
        {
            var rawMessage = $"{_clientKey}:<{command}>{value}";
            var ports = await ReadMessageServerPortsAsync(cancellationToken);
            List<string> errors = new();
            foreach (var port in ports)
            {
                try
                {
                    await SendMessageServerMessageRequiredAsync(port, rawMessage, cancellationToken);
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // A port that timed out is an error like any other; only the caller's own
                    // cancellation ends the loop.
                    errors.Add($"{port}: {ex.Message}");
                }
            }

            // Reached only after every port failed; the message lists each failure as "port:
            // reason", joined by semicolons.
            throw new InvalidOperationException($"SambaPOS mesaj serverine mesaj gonderilmedi. {string.Join("; ", errors)}");
        }

        /// <summary>
        /// Hub errors, cancellation included, are swallowed so a publish never fails the notice
        /// that caused it.
        /// </summary>
        private async Task PublishMobileEventAsync(MobileRealtimeEvent realtimeEvent, CancellationToken cancellationToken)
        {
            if (_mobileRealtimeHub is null)
            {
                return;
            }

            try
            {
                await _mobileRealtimeHub.PublishAsync(realtimeEvent, cancellationToken);
            }
            catch
            {
                // Web/client fallback does not affect POS write flow.
            }
        }

        /// <summary>
        /// Each pass rereads the ports, so a port changed in a settings file gets a listener on the
        /// next pass. Listeners for ports no longer listed stay open. The first pass runs
        /// immediately.
        /// </summary>
        private async Task RunMessageServerListenerAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var ports = await ReadMessageServerPortsAsync(cancellationToken);
                    await EnsureMessageServerListenersAsync(ports, cancellationToken);
                }
                catch
                {
                    // Web/API mesaj tarafini calistiran POS akisini etkilemesin.
                }

                try
                {
                    // Cancellation surfaces here as an exception and ends the loop; the loop
                    // condition catches a cancellation that arrives between passes.
                    await Task.Delay(ListenerRefreshInterval, cancellationToken);
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The listener is looked up or added under the lock, but connected outside it because
        /// ConnectAsync awaits; each listener's own semaphore serialises its connects.
        /// </summary>
        private async Task EnsureMessageServerListenersAsync(IReadOnlyList<int> ports, CancellationToken cancellationToken)
        {
            foreach (var port in ports)
            {
                SambaMessageServerListener listener;
                lock (_listenerSync)
                {
                    if (!_listeners.TryGetValue(port, out listener!))
                    {
                        listener = new SambaMessageServerListener(port, _clientKey, HandleIncomingMessageServerMessageAsync);
                        _listeners[port] = listener;
                    }
                }

                // Connected listeners are skipped, so when every port is up a pass costs little
                // more than the port read.
                if (!listener.IsConnected)
                {
                    try
                    {
                        await listener.ConnectAsync(cancellationToken);
                    }
                    catch (Exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        // A dead port must not keep the later ports from getting their listener;
                        // it is tried again on the next refresh.
                    }
                }
            }
        }

        /// <summary>
        /// Copies and clears the map under the lock, then disposes outside it so disposal does not
        /// hold the lock.
        /// </summary>
        private void StopMessageServerListeners()
        {
            List<SambaMessageServerListener> listeners;
            lock (_listenerSync)
            {
                listeners = _listeners.Values.ToList();
                _listeners.Clear();
            }

            foreach (var listener in listeners)
            {
                listener.Dispose();
            }
        }

        /// <summary>
        /// Called on a thread-pool task for each heard update. Messages that fail to parse, or
        /// whose key equals this instance's key, are dropped, so a notice this object sent is not
        /// republished when the server echoes it.
        /// </summary>
        private async Task HandleIncomingMessageServerMessageAsync(string rawMessage, CancellationToken cancellationToken)
        {
            if (!TryParseMessageServerMessage(rawMessage, out var sender, out var command, out var data) ||
                string.Equals(sender, _clientKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Unknown commands map to null and nothing is published. Non-numeric TICKET_REFRESH
            // data gives ticket 0. WORKPERIOD_REFRESH maps "1" to "started" and "0" to "ended",
            // and passes any other value through unchanged.
            MobileRealtimeEvent? realtimeEvent = command switch
            {
                "TICKET_REFRESH" => new MobileRealtimeEvent(
                    "ticketChanged",
                    TicketId: int.TryParse(data, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ticketId) ? ticketId : 0,
                    AccountId: null,
                    State: null),
                "RESET_ENTITIES" or "ENTITIES_REFRESH" => new MobileRealtimeEvent(
                    "entitiesChanged",
                    TicketId: null,
                    AccountId: null,
                    State: null),
                "WORKPERIOD_REFRESH" => new MobileRealtimeEvent(
                    "workPeriodChanged",
                    TicketId: null,
                    AccountId: null,
                    State: data == "1" ? "started" : data == "0" ? "ended" : data),
                "RESET_PRODUCTS" => new MobileRealtimeEvent(
                    "productsChanged",
                    TicketId: null,
                    AccountId: null,
                    State: null),
                "RESET_SERVER_CACHE" or "RESET_CACHE" => new MobileRealtimeEvent(
                    "cacheChanged",
                    TicketId: null,
                    AccountId: null,
                    State: null),
                _ => null
            };

            if (realtimeEvent is not null)
            {
                // Publishes to the hub first, then runs the callback; both swallow their own
                // errors.
                await PublishMobileEventAsync(realtimeEvent, cancellationToken);
                await HandleIncomingMobileEventAsync(realtimeEvent, cancellationToken);
            }
        }

        private async Task HandleIncomingMobileEventAsync(MobileRealtimeEvent realtimeEvent, CancellationToken cancellationToken)
        {
            if (_incomingMobileEventHandler is null)
            {
                return;
            }

            try
            {
                await _incomingMobileEventHandler(realtimeEvent, cancellationToken);
            }
            catch
            {
                // Incoming SambaPOS message handling must not stop the local listener.
            }
        }

        /// <summary>
        /// Expects a key, a colon, then "&lt;command&gt;" and optional data. For example,
        /// "abc:&lt;TICKET_REFRESH&gt;42" gives key "abc", command "TICKET_REFRESH" and data "42".
        /// The first colon splits the message, so the key cannot hold a colon but the data can.
        /// </summary>
        private static bool TryParseMessageServerMessage(string rawMessage, out string key, out string command, out string data)
        {
            key = string.Empty;
            command = string.Empty;
            data = string.Empty;

            var keySeparator = rawMessage.IndexOf(':');
            // Rejects a leading colon (empty key) and a colon as the last character (empty body),
            // as well as a missing colon (index -1).
            if (keySeparator is <= 0 || keySeparator >= rawMessage.Length - 1)
            {
                return false;
            }

            var body = rawMessage[(keySeparator + 1)..];
            if (!body.StartsWith("<", StringComparison.Ordinal))
            {
                return false;
            }

            var commandEnd = body.IndexOf('>');
            // Fails on -1 (no '>') and on 1, as in "<>" with an empty command; 0 cannot occur
            // because the body starts with '<'.
            if (commandEnd <= 1)
            {
                return false;
            }

            key = rawMessage[..keySeparator];
            command = body[1..commandEnd];
            // In "abc:<RESET_CACHE>" the '>' is the last character, so data is empty.
            data = commandEnd < body.Length - 1 ? body[(commandEnd + 1)..] : string.Empty;
            return true;
        }

        /// <summary>
        /// Candidate order is the tool file port, the settings file port, 9000, then 8080, with
        /// duplicates dropped. With both files missing the list is [9000, 8080]. If the settings
        /// file holds 9000, the list is still [9000, 8080].
        /// </summary>
        private static async Task<IReadOnlyList<int>> ReadMessageServerPortsAsync(CancellationToken cancellationToken)
        {
            var ports = new List<int>();
            await AddMessagingServerToolPortAsync(ports, cancellationToken);
            AddLocalSettingsPort(ports);
            AddPort(ports, DefaultMessageServerPort);
            AddPort(ports, LegacyLocalSettingsPort);
            return ports;
        }

        /// <summary>
        /// A missing file, unparsable JSON, a non-object root, or a missing, non-integer or
        /// out-of-range "Port" adds nothing. The property name is matched case-sensitively.
        /// </summary>
        private static async Task AddMessagingServerToolPortAsync(List<int> ports, CancellationToken cancellationToken)
        {
            if (!File.Exists(MessageServerSettingsPath))
            {
                return;
            }

            try
            {
                using var document = JsonDocument.Parse(await File.ReadAllTextAsync(MessageServerSettingsPath, cancellationToken));
                if (document.RootElement.TryGetProperty("Port", out var portElement) &&
                    portElement.TryGetInt32(out var port) &&
                    port is > 0 and <= 65535)
                {
                    AddPort(ports, port);
                }
            }
            catch
            {
                // Local settings ve fallback portlar denenecek.
            }
        }

        /// <summary>
        /// Loads the XML synchronously and reads the root's MessagingServerPort child. The same 1
        /// to 65535 range check applies, and any read or parse error adds nothing.
        /// </summary>
        private static void AddLocalSettingsPort(List<int> ports)
        {
            if (!File.Exists(SambaSettingsPath))
            {
                return;
            }

            try
            {
                var document = XDocument.Load(SambaSettingsPath);
                var portValue = document.Root?.Element("MessagingServerPort")?.Value;
                if (int.TryParse(portValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var port) &&
                    port is > 0 and <= 65535)
                {
                    AddPort(ports, port);
                }
            }
            catch
            {
                // SambaPOS calisirken SambaSettings.txt okunamazsa legacy portlar denenecek.
            }
        }

        /// <summary>
        /// Keeps first-seen order, so an earlier source decides a port's position in the list.
        /// </summary>
        private static void AddPort(List<int> ports, int port)
        {
            if (!ports.Contains(port))
            {
                ports.Add(port);
            }
        }

        /// <summary>
        /// Tries the kept connection first. On any failure, cancellation included, it tries the
        /// HTTP fallback, and it ignores both the fallback's false result and its exceptions.
        /// </summary>
        private async Task SendMessageServerMessageBestEffortAsync(int port, string rawMessage, CancellationToken cancellationToken)
        {
            try
            {
                var connection = GetOrCreateConnection(port);
                await connection.SendAsync(rawMessage, cancellationToken);
            }
            catch
            {
                try
                {
                    await TrySendSignalrMessageAsync(port, rawMessage, cancellationToken);
                }
                catch
                {
                    // One port failing must not stop the remaining ports.
                }
            }
        }

        /// <summary>
        /// Cancellation from the hub send passes through unchanged, while other errors trigger the
        /// fallback. A false fallback result rethrows the original error wrapped; an exception from
        /// the fallback escapes instead.
        /// </summary>
        private async Task SendMessageServerMessageRequiredAsync(int port, string rawMessage, CancellationToken cancellationToken)
        {
            try
            {
                var connection = GetOrCreateConnection(port);
                await connection.SendAsync(rawMessage, cancellationToken);
            }
            catch (Exception signalrClientException) when (signalrClientException is not OperationCanceledException)
            {
                if (await TrySendSignalrMessageAsync(port, rawMessage, cancellationToken))
                {
                    return;
                }

                throw new InvalidOperationException(signalrClientException.Message, signalrClientException);
            }
        }

        /// <summary>
        /// Only creates the object; connecting happens in SendAsync.
        /// </summary>
        private SambaMessageServerConnection GetOrCreateConnection(int port)
        {
            lock (_connections)
            {
                if (!_connections.TryGetValue(port, out var connection))
                {
                    connection = new SambaMessageServerConnection(port, _clientKey);
                    _connections[port] = connection;
                }

                return connection;
            }
        }

        /// <summary>
        /// Makes two requests: a GET to negotiate for a connection token, then a POST of the hub
        /// invocation as form field "data" with that token. It returns false on a non-success
        /// status or a missing or blank token, while network errors and timeouts throw.
        /// </summary>
        private static async Task<bool> TrySendSignalrMessageAsync(int port, string rawMessage, CancellationToken cancellationToken)
        {
            var escapedConnectionData = Uri.EscapeDataString(SignalrConnectionData);
            var baseUrl = $"http://127.0.0.1:{port}";
            var negotiateUrl = $"{baseUrl}/signalr/negotiate?clientProtocol=2.1&connectionData={escapedConnectionData}";
            using var negotiateResponse = await HttpClient.GetAsync(negotiateUrl, cancellationToken);
            if (!negotiateResponse.IsSuccessStatusCode)
            {
                return false;
            }

            await using var negotiateStream = await negotiateResponse.Content.ReadAsStreamAsync(cancellationToken);
            using var negotiateDocument = await JsonDocument.ParseAsync(negotiateStream, cancellationToken: cancellationToken);
            if (!negotiateDocument.RootElement.TryGetProperty("ConnectionToken", out var tokenElement))
            {
                return false;
            }

            var connectionToken = tokenElement.GetString();
            if (string.IsNullOrWhiteSpace(connectionToken))
            {
                return false;
            }

            var payload = JsonSerializer.Serialize(new
            {
                H = "Default",
                M = "send",
                A = new[] { rawMessage },
                I = 0
            });

            var sendUrl = $"{baseUrl}/signalr/send?transport=serverSentEvents&clientProtocol=2.1" +
                          $"&connectionToken={Uri.EscapeDataString(connectionToken)}&connectionData={escapedConnectionData}";
            using var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("data", payload) });
            using var sendResponse = await HttpClient.PostAsync(sendUrl, content, cancellationToken);
            return sendResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sending side for one port: one hub connection kept open between sends and rebuilt after
        /// any failure.
        /// </summary>
        private sealed class SambaMessageServerConnection
        {
            private readonly int _port;
            private readonly string _clientKey;
            private readonly SemaphoreSlim _sync = new(1, 1);
            private HubConnection? _connection;
            private IHubProxy? _proxy;

            public SambaMessageServerConnection(int port, string clientKey)
            {
                _port = port;
                _clientKey = clientKey;
            }

            /// <summary>
            /// Invoke takes no token, so cancellation only affects waiting for the connection. A
            /// failed invoke tears the connection down so the next send reconnects, then rethrows.
            /// </summary>
            public async Task SendAsync(string rawMessage, CancellationToken cancellationToken)
            {
                await EnsureConnectedAsync(cancellationToken);
                if (_proxy is null)
                {
                    return;
                }

                try
                {
                    await _proxy.Invoke("send", rawMessage);
                }
                catch
                {
                    Reset();
                    throw;
                }
            }

            /// <summary>
            /// The connection state is checked once without the semaphore and again after acquiring
            /// it, so concurrent senders build only one connection.
            /// </summary>
            private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
            {
                if (_connection?.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected && _proxy is not null)
                {
                    return;
                }

                await _sync.WaitAsync(cancellationToken);
                try
                {
                    if (_connection?.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected && _proxy is not null)
                    {
                        return;
                    }

                    Reset();
                    _connection = new HubConnection($"http://127.0.0.1:{_port}/");
                    _proxy = _connection.CreateHubProxy("Default");
                    // Answers each server ping with a pong carrying the ping value and the client
                    // key; the invoke is not awaited, so the handler returns at once.
                    _proxy.On<object>("ping", ping =>
                    {
                        try
                        {
                            _proxy!.Invoke("pong", ping, _clientKey);
                        }
                        catch
                        {
                            // Ping failures are ignored.
                        }
                    });

                    await _connection.Start();
                }
                catch
                {
                    Reset();
                    throw;
                }
                finally
                {
                    _sync.Release();
                }
            }

            /// <summary>
            /// Stop errors are ignored. Clearing both fields makes the next connected check fail,
            /// which forces a rebuild.
            /// </summary>
            private void Reset()
            {
                try
                {
                    _connection?.Stop();
                }
                catch
                {
                    // Best effort cleanup.
                }

                _connection?.Dispose();
                _connection = null;
                _proxy = null;
            }
        }

        /// <summary>
        /// Receiving side for one port: subscribes to "update" on the Default hub and forwards the
        /// text of each non-blank message to the handler.
        /// </summary>
        private sealed class SambaMessageServerListener : IDisposable
        {
            private readonly int _port;
            private readonly string _clientKey;
            private readonly Func<string, CancellationToken, Task> _messageHandler;
            private readonly SemaphoreSlim _sync = new(1, 1);
            private HubConnection? _connection;
            private IHubProxy? _proxy;

            public SambaMessageServerListener(int port, string clientKey, Func<string, CancellationToken, Task> messageHandler)
            {
                _port = port;
                _clientKey = clientKey;
                _messageHandler = messageHandler;
            }

            /// <summary>
            /// Needs both the Connected state and a proxy; a dropped connection reads false, so the
            /// refresh loop reconnects it.
            /// </summary>
            public bool IsConnected => _connection?.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected && _proxy is not null;

            public async Task ConnectAsync(CancellationToken cancellationToken)
            {
                if (IsConnected)
                {
                    return;
                }

                // The semaphore makes a concurrent connect wait and then see the connection built
                // by the first caller.
                await _sync.WaitAsync(cancellationToken);
                try
                {
                    if (IsConnected)
                    {
                        return;
                    }

                    Reset();
                    _connection = new HubConnection($"http://127.0.0.1:{_port}/");
                    _proxy = _connection.CreateHubProxy("Default");
                    _proxy.On<object>("update", message =>
                    {
                        var rawMessage = message?.ToString();
                        if (!string.IsNullOrWhiteSpace(rawMessage))
                        {
                            // Hands each message to the thread pool with no token so the hub
                            // callback returns at once.
                            _ = Task.Run(() => _messageHandler(rawMessage, CancellationToken.None));
                        }
                    });
                    _proxy.On<object>("ping", ping =>
                    {
                        try
                        {
                            _proxy!.Invoke("pong", ping, _clientKey);
                        }
                        catch
                        {
                            // Ping failures are ignored.
                        }
                    });

                    await StartConnectionWithTimeoutAsync(_connection, cancellationToken);
                }
                catch
                {
                    Reset();
                    throw;
                }
                finally
                {
                    _sync.Release();
                }
            }

            /// <summary>
            /// The notifier removes a listener from its map before disposing it, so the refresh
            /// loop builds a fresh listener for that port.
            /// </summary>
            public void Dispose()
            {
                Reset();
                _sync.Dispose();
            }

            /// <summary>
            /// Races the start against the delay. If the delay finishes first, or is cancelled
            /// (which also completes it), a TimeoutException is thrown and the caller's Reset stops
            /// the pending start. If the start wins, awaiting it again surfaces its error.
            /// </summary>
            private static async Task StartConnectionWithTimeoutAsync(HubConnection connection, CancellationToken cancellationToken)
            {
                var connectTask = connection.Start();
                var timeoutTask = Task.Delay(SignalrConnectTimeout, cancellationToken);
                if (await Task.WhenAny(connectTask, timeoutTask) != connectTask)
                {
                    throw new TimeoutException("SambaPOS message server connection timed out.");
                }

                await connectTask;
            }

            /// <summary>
            /// Same teardown as the sending connection: stop errors are ignored, then both fields
            /// are cleared so IsConnected reads false.
            /// </summary>
            private void Reset()
            {
                try
                {
                    _connection?.Stop();
                }
                catch
                {
                    // Best effort cleanup.
                }

                _connection?.Dispose();
                _connection = null;
                _proxy = null;
            }
        }
    }
}
