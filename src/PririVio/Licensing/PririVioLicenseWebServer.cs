/*
 * Serves a small HTTP/1.1 licensing dashboard on a dedicated processor TCP port through a Crestron
 * TCPServer, reading all status from a PririVioLicenseClient. Start opens the listener, creates a
 * per-start request token and starts a one-second expiry timer. Each accepted connection gets a
 * ClientRequestState, keyed by client index in _requests; received bytes build up until
 * TryParseRequest can form a whole request, which is then handled on the thread pool.
 * HandleRequest checks Host and Origin, then routes GET and HEAD paths to the HTML page, script,
 * stylesheet, health text and JSON endpoints, while HandlePost runs a license check only when the
 * page's token is sent back. Responses go through Write, which sends once with Connection: close
 * and then drops the client; shared state is guarded by _sync, and each step first checks that its
 * state object is still the one registered for that client index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Crestron.SimplSharp.CrestronSockets;

namespace PririVio.Licensing
{
    /// <summary>
    /// Local processor page showing license status and allowing a license check.
    /// </summary>
    public sealed class PririVioLicenseWebServer : IDisposable
    {
        /// <summary>
        /// Receive buffer size handed to the TCPServer constructor. At 24576 bytes it is larger
        /// than MaxRequestBytes (20484), so the request size limit is reached before the buffer
        /// size.
        /// </summary>
        private const int ReceiveBufferSize = 24 * 1024;
        /// <summary>
        /// Passed to the TCPServer as its connection limit, so at most four browser connections are
        /// held at once.
        /// </summary>
        private const int MaxClients = 4;
        /// <summary>
        /// Limit on the header block, counted in characters before the blank line that ends the
        /// headers. A larger header block gets a 413, whether or not the blank line has arrived
        /// yet.
        /// </summary>
        private const int MaxHeaderBytes = 16 * 1024;
        private const int MaxFormBytes = 4 * 1024;
        /// <summary>
        /// The 4 counts the CRLF CRLF separator, so a complete request is at most 16384 + 4 + 4096
        /// = 20484 characters. DataReceived answers 413 as soon as the accumulated text passes
        /// this, before parsing again.
        /// </summary>
        private const int MaxRequestBytes = MaxHeaderBytes + 4 + MaxFormBytes;
        /// <summary>
        /// Timeout in milliseconds for the single SendData call that writes each whole response.
        /// </summary>
        private const int SendTimeoutMs = 5 * 1000;

        private readonly PririVioLicenseClient _client;
        private readonly int _port;
        private readonly Action<string> _log;
        /// <summary>
        /// Guards _requests, _started, _disposed, _server, _csrfToken and _requestTimer. Monitor
        /// locks are re-entrant, so methods called with the lock held, such as Write calling
        /// CloseClient, may take it again.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Maps a client index to the state of the request now being read on it. Every callback
        /// carries its own state object and compares it by reference with this entry, so work left
        /// over from a closed or replaced connection on a reused index does nothing.
        /// </summary>
        private readonly Dictionary<uint, ClientRequestState> _requests = new Dictionary<uint, ClientRequestState>();

        private TCPServer _server;
        /// <summary>
        /// Created fresh by each Start and written into the page's check button as
        /// data-request-token. HandlePost requires the same value in the X-PririVio-Check header.
        /// Dispose sets it to null, which makes every later check request fail with 403.
        /// </summary>
        private string _csrfToken;
        private bool _started;
        private bool _disposed;
        /// <summary>
        /// Calls ExpireRequests once a second after a successful Start, so connections that never
        /// finish a request get closed.
        /// </summary>
        private System.Threading.Timer _requestTimer;

        /// <summary>
        /// Stylesheet that is inlined into each page's style element and also served at
        /// /styles.css. Write computes its SHA-256 for the Content-Security-Policy header on every
        /// response, so editing this text keeps the hash in step without any other change.
        /// </summary>
        private const string Css = "\n:root{--page:#06121c;--panel:#0d1d2b;--panel2:#102231;--inset:#081723;--line:#294658;--text:#f3f7fc;--muted:#adc5da;--accent:#00b8e8;--good:#22de87;--warn:#f3bd54;--bad:#ff858f}\n*{box-sizing:border-box}html{color-scheme:dark}body{margin:0;min-height:100vh;background:radial-gradient(ellipse at 12% 0%,#0a2638 0,transparent 55%),var(--page);color:var(--text);font-family:Inter,system-ui,-apple-system,BlinkMacSystemFont,\"Segoe UI\",sans-serif;font-size:16px;line-height:1.5}\n.shell{max-width:1152px;width:calc(100% - 48px);margin:36px auto 24px}.hero,.card,.metrics{border:1px solid var(--line);border-radius:14px;background:linear-gradient(120deg,#0d2030,var(--panel));box-shadow:0 3px 14px #0000000d}.hero{display:flex;align-items:center;justify-content:space-between;gap:24px;padding:20px 32px}.eyebrow{margin:0 0 4px;color:var(--accent);font-size:12px;line-height:16px;font-weight:700;letter-spacing:2px;text-transform:uppercase}h1{margin:0;font-size:44px;line-height:52px;font-weight:700;letter-spacing:-1.2px}h2{margin:0;font-size:28px;line-height:36px;font-weight:700;letter-spacing:-.5px}h3{margin:0;font-size:22px;line-height:30px;font-weight:600;letter-spacing:-.35px}p{margin:0}.subtitle{margin:4px 0 0;color:var(--muted);font-size:18px;line-height:28px}.status-stack{display:flex;flex-direction:column;align-items:flex-end;gap:10px;flex-shrink:0}.chip{display:inline-flex;align-items:center;justify-content:center;min-height:36px;padding:5px 18px;border:1px solid var(--line);border-radius:18px;font-size:13px;line-height:20px;font-weight:600;text-align:center}.good{color:var(--good)}.warn{color:var(--warn)}.bad{color:var(--bad)}.neutral{color:var(--muted)}.chip.good{border-color:#1a9f64;background:#092b24}.chip.warn{border-color:#8d6c2d;background:#292416}.chip.bad{border-color:#a54a54;background:#2a1822}.chip.neutral{background:var(--inset)}\n.metrics{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));margin:12px 0 14px;padding:15px 0;overflow:hidden}.metric{min-width:0;padding:0 32px}.metric+.metric{border-left:1px solid var(--line)}.metric span,.detail>span,label{display:block;color:var(--muted);font-size:12px;line-height:16px;font-weight:500;letter-spacing:.3px;text-transform:uppercase}.metric strong{display:block;margin-top:6px;font-size:15px;line-height:22px;font-weight:600;overflow-wrap:anywhere}.metric .code{font-family:inherit;font-size:14px}.code{font-family:ui-monospace,SFMono-Regular,Consolas,monospace}\n.card{overflow:hidden}.card-head{padding:20px 32px 12px;border-bottom:1px solid var(--line)}.panel-body{padding:16px 32px 18px}.processor-identity{padding-bottom:22px;border-bottom:1px solid var(--line)}.input-row{display:grid;grid-template-columns:minmax(0,1fr) auto;align-items:start;gap:16px;margin-top:8px}input{font:inherit;width:100%;min-width:0;min-height:48px;padding:10px 16px;border:1px solid var(--line);border-radius:10px;background:var(--inset);color:var(--text)}.mac-row .button{min-width:116px;padding-left:16px;padding-right:16px}.license-intro{padding:16px 0 14px}.license-intro p{margin:4px 0 0;color:var(--muted)}.details{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:12px}.detail{min-width:0;padding:14px 20px;border:1px solid var(--line);border-radius:12px;background:linear-gradient(120deg,#0e2231,#0d1e2c)}.detail strong{display:flex;align-items:center;gap:14px;margin-top:7px;font-size:18px;line-height:24px;font-weight:600;overflow-wrap:anywhere}.state-dot{display:inline-block;flex:0 0 14px;width:14px;height:14px;border-radius:50%;background:currentColor}\n.message-grid{display:grid;grid-template-columns:minmax(0,1fr);gap:16px;margin-top:18px}.message-grid.has-history{grid-template-columns:minmax(0,1.48fr) minmax(0,1fr)}.current-status,.history-note{min-width:0;border:1px solid var(--line);border-radius:12px;padding:20px 24px}.current-status{background:#0c1d2a}.current-status.good{border-color:#176447;background:linear-gradient(110deg,#0b2928,#0d2427)}.current-status.warn{border-color:#766135;background:#1e251f}.status-heading{display:flex;align-items:flex-start;gap:24px}.status-icon{display:flex;align-items:center;justify-content:center;width:36px;height:36px;flex:0 0 36px;border:3px solid currentColor;border-radius:50%;font-size:24px;line-height:30px;font-weight:600;margin-top:3px}.status-copy{min-width:0}.status-copy h3{color:var(--text)}.status-copy h3:not(:first-child){margin-top:12px}.help{color:var(--muted);line-height:24px;overflow-wrap:anywhere}.status-copy .help{margin-top:6px;font-size:14px;line-height:22px}.check-details{margin:16px 0 0;padding:12px 0 0;border-top:1px solid var(--line);color:var(--text);font-size:14px;line-height:22px}.check-details>div{display:grid;grid-template-columns:minmax(0,1fr) minmax(0,1.75fr);gap:16px;margin:3px 0}.check-details dt{color:var(--muted)}.check-details dd{margin:0;font-weight:500;overflow-wrap:anywhere}.history-note{display:flex;align-items:flex-start;gap:20px;background:linear-gradient(120deg,#0c1d2c,#0c1c29);color:var(--muted);padding:20px}.history-note>div{min-width:0}.history-icon{display:flex;align-items:center;justify-content:center;flex:0 0 48px;width:48px;height:48px;border-radius:12px;background:#192f40;color:#7faed2;font-size:28px;line-height:1}.history-note h3{font-size:18px;line-height:26px;color:var(--text);letter-spacing:-.2px;margin:3px 0 14px}.history-note .help{font-size:14px;line-height:23px}\n.action-band{border-top:1px solid var(--line);padding:14px 32px 16px}.actions{display:flex;align-items:center;flex-wrap:wrap;gap:16px}.button{display:inline-flex;align-items:center;justify-content:center;gap:8px;min-height:48px;padding:12px 24px;border:1px solid #36566c;border-radius:10px;font:600 16px/22px Inter,system-ui,sans-serif;text-decoration:none;cursor:pointer;color:var(--text);background:transparent;text-align:center}.primary{background:var(--accent);border-color:var(--accent);color:#03141e;box-shadow:inset 0 0 10px #0094e94d}.secondary{background:linear-gradient(130deg,#102638,#0b1b29)}.button:hover{filter:brightness(1.15)}button:disabled{opacity:.6;cursor:wait}.actions>.button{min-width:174px}.manage-action{margin-left:auto;padding-left:20px;border-left:1px solid var(--line)}.manage-action .button{min-width:225px}.action-help{margin-top:12px;font-size:14px;line-height:22px;color:var(--muted)}.feedback:empty{display:none}.feedback:not(:empty){margin-top:8px}.status-notes{font-size:13px;line-height:21px;color:var(--muted);margin-top:6px}.status-notes summary{width:fit-content;min-height:44px;display:list-item;align-content:center;cursor:pointer;border-radius:4px}.status-notes p{padding:4px 0 8px}.status-notes[open] summary{color:var(--text)}footer{padding:12px 0 0;color:var(--muted);font-size:14px;line-height:22px;overflow-wrap:anywhere}:focus-visible{outline:2px solid var(--accent);outline-offset:4px}input:focus-visible{border-color:var(--accent);outline-offset:2px}\n.notice{padding:20px 32px;margin-bottom:14px;border-color:var(--accent)}.notice .help{margin-top:8px}.message{color:var(--muted);margin:16px 0}.result{padding:32px}.result .help{margin-top:16px}.result .actions{margin-top:24px}.result a:not(.button){color:var(--accent)}\n@media(max-width:899px){.hero{padding:24px}.card-head{padding:20px 24px 12px}.panel-body{padding:16px 24px 20px}.action-band{padding:16px 24px}.metrics{grid-template-columns:repeat(2,minmax(0,1fr));padding:0}.metric{padding:16px 24px}.metric:nth-child(3){border-left:0}.metric:nth-child(n+3){border-top:1px solid var(--line)}.message-grid.has-history{grid-template-columns:minmax(0,1fr)}.manage-action{padding-left:0;border:0;margin-left:0}.detail{padding:14px 16px}.detail strong{font-size:16px;gap:10px}.current-status,.history-note{padding:20px 24px}}\n@media(max-width:599px){.shell{width:calc(100% - 32px);margin:16px auto 24px}.hero{padding:20px 16px;align-items:flex-start;flex-direction:column;gap:16px}h1{font-size:32px;line-height:40px;letter-spacing:-.6px}h2{font-size:26px;line-height:34px}h3{font-size:20px;line-height:28px}.subtitle{font-size:16px;line-height:24px}.status-stack{flex-direction:row;align-items:center;flex-wrap:wrap;gap:8px}.chip{font-size:12px;padding:6px 12px}.metric{padding:14px 16px}.metric strong{font-size:14px}.card-head{padding:18px 16px 12px}.panel-body{padding:16px}.input-row{gap:10px}.mac-row{grid-template-columns:minmax(0,1fr)}.mac-row .button{justify-self:start}.details{grid-template-columns:minmax(0,1fr)}.detail{padding:14px 16px}.status-heading{gap:12px}.status-icon{width:28px;height:28px;flex-basis:28px;font-size:20px;border-width:2px}.current-status,.history-note{padding:16px}.history-note{gap:12px}.history-icon{width:36px;height:36px;flex-basis:36px;font-size:24px}.check-details>div{grid-template-columns:minmax(0,1fr);gap:2px;margin:8px 0}.action-band{padding:16px}.actions{display:grid;grid-template-columns:minmax(0,1fr);gap:12px}.actions>.button,.manage-action .button{min-width:0;width:100%}.manage-action{width:100%}.action-help{font-size:13px}.notice,.result{padding:20px 16px}}\n";

        /// <summary>
        /// The client is required. The port must lie in 1024–65535, which also means a Host header
        /// without an explicit port, defaulting to 80, can never match. log may be null, and Log
        /// then does nothing.
        /// </summary>
        public PririVioLicenseWebServer(PririVioLicenseClient client, int port, Action<string> log)
        {
            if (client == null) throw new ArgumentNullException("client");
            _client = client;
            if (port < 1024 || port > 65535)
                throw new ArgumentOutOfRangeException("port", "Use a dedicated TCP port between 1024 and 65535.");
            _port = port;
            _log = log;
        }

        public PririVioLicenseWebServer(PririVioLicenseClient client, int port)
            : this(client, port, null)
        {
        }

        public int Port { get { return _port; } }
        /// <summary>
        /// Reads the local IPv4 address on every get and puts in a literal placeholder when none is
        /// found. The /Licensing path matches the "licensing" route because NormalizePath trims
        /// slashes and lower-cases.
        /// </summary>
        public string Url
        {
            get
            {
                string address = PririVioLicenseClient.GetLocalIPv4Address();
                return "http://" + (string.IsNullOrWhiteSpace(address) ? "<processor-ip>" : address) + ":" + _port.ToString() + "/Licensing";
            }
        }

        /// <summary>
        /// Calling it twice does nothing the second time, and calling it after Dispose throws
        /// ObjectDisposedException. Everything runs under _sync, so connection callbacks that fire
        /// during setup wait until _started and the token are in place.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                ThrowIfDisposed();
                if (_started) return;
                if (_client != null) _client.Start();
                // 24 random bytes give a 32-character base64url token with no padding.
                _csrfToken = CreateToken(24);

                // Listens on every IPv4 address of the LAN adapter, with the buffer size and
                // connection limit set by the constants above.
                _server = new TCPServer("0.0.0.0", _port, ReceiveBufferSize, Crestron.SimplSharp.EthernetAdapterType.EthernetLANAdapter, MaxClients);
                // Set before the first arm because ClientConnected and ReArmListener ignore
                // connections while _started is false.
                _started = true;
                SocketErrorCodes result = _server.WaitForConnectionAsync(ClientConnected);
                // Only SOCKET_OK or SOCKET_OPERATION_PENDING count as started. On any other result
                // the listener is torn down and _server and _started are reset before throwing, so
                // a later Start can try again.
                if (result != SocketErrorCodes.SOCKET_OK && result != SocketErrorCodes.SOCKET_OPERATION_PENDING)
                {
                    try { _server.Stop(); } catch { }
                    try { _server.DisconnectAll(); } catch { }
                    _server = null;
                    _started = false;
                    throw new InvalidOperationException("PririVio HTTP listener could not start on TCP port " + _port.ToString() + ". Socket result: " + result.ToString());
                }
                // First tick comes one second after a successful start, then every second after
                // that.
                _requestTimer = new System.Threading.Timer(ExpireRequests, null, 1000, 1000);
                Log((_client == null ? "PririVio local settings HTTP server started. URL=[" : "PririVio licensing HTTP server started. URL=[") + Url + "] Model=[" + PririVioLicenseClient.GetProcessorModel() + "].");
            }
        }

        /// <summary>
        /// Connection callback from the listener. It registers a fresh request state for the client
        /// index, posts the first receive and then re-arms the listener so another connection can
        /// be accepted.
        /// </summary>
        private void ClientConnected(TCPServer server, uint clientIndex)
        {
            if (server == null) return;

            // An index of 0 is treated as no client. The listener state and client count are
            // logged and the listener re-armed without registering anything.
            if (clientIndex == 0)
            {
                Log("PririVio HTTP connection callback returned clientIndex=0. Listener state=[" + server.State.ToString() + "] ConnectedClients=[" + server.NumberOfClientsConnected.ToString() + "].");
                ReArmListener(server);
                return;
            }

            // The state is created outside the lock and registered inside it. If the index is
            // already in the dictionary, the new state replaces the old one, so the old
            // connection's pending callbacks fail their reference check and stop.
            ClientRequestState state = new ClientRequestState();
            lock (_sync)
            {
                // After Dispose, or while the server is not started, the new connection is dropped
                // at once without being registered.
                if (_disposed || !_started)
                {
                    try { server.Disconnect(clientIndex); } catch { }
                    return;
                }
                _requests[clientIndex] = state;
            }

            ReceiveMore(server, clientIndex, state);
            ReArmListener(server);
        }

        /// <summary>
        /// Asks the listener for the next connection unless the server is disposed or stopped. The
        /// check happens under _sync but the call outside it. OK, pending and SOCKET_NOT_CONNECTED
        /// results are not logged; other results and exceptions are only logged, because this runs
        /// from callbacks and the timer where a throw would have no handler.
        /// </summary>
        private void ReArmListener(TCPServer server)
        {
            lock (_sync)
            {
                if (_disposed || !_started || server == null) return;
            }

            try
            {
                SocketErrorCodes result = server.WaitForConnectionAsync(ClientConnected);
                if (result != SocketErrorCodes.SOCKET_OK
                    && result != SocketErrorCodes.SOCKET_OPERATION_PENDING
                    && result != SocketErrorCodes.SOCKET_NOT_CONNECTED)
                {
                    Log("PririVio HTTP listener re-arm returned " + result.ToString() + ".");
                }
            }
            catch (Exception ex)
            {
                Log("PririVio HTTP listener re-arm failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts one asynchronous receive whose completion calls DataReceived with this same state.
        /// Nothing is posted when the object is disposed, the state is no longer current, or a full
        /// request is already being handled.
        /// </summary>
        private void ReceiveMore(TCPServer server, uint clientIndex, ClientRequestState state)
        {
            lock (_sync)
            {
                if (_disposed || !_requests.TryGetValue(clientIndex, out ClientRequestState current) || !ReferenceEquals(state, current) || state.Processing) return;
                // The anonymous delegate captures state, so the completion is tied to this
                // registration rather than to whatever holds the index later.
                SocketErrorCodes result = server.ReceiveDataAsync(clientIndex, delegate(TCPServer socket, uint index, int count)
                {
                    DataReceived(socket, index, count, state);
                });
                // If the receive cannot be posted, the connection is closed and unregistered while
                // _sync is still held.
                if (result != SocketErrorCodes.SOCKET_OK && result != SocketErrorCodes.SOCKET_OPERATION_PENDING)
                    CloseClient(server, clientIndex, state);
            }
        }

        /// <summary>
        /// Receive completion. It appends the new bytes, enforces the size limit, tries to parse,
        /// and either reads more, answers with an error, or hands the finished request to the
        /// thread pool.
        /// </summary>
        private void DataReceived(TCPServer server, uint clientIndex, int bytesReceived, ClientRequestState state)
        {
            if (server == null) return;
            // A count of zero or less is taken as the peer closing or the receive failing, so the
            // client is dropped without a response.
            if (bytesReceived <= 0)
            {
                CloseClient(server, clientIndex, state);
                return;
            }

            try
            {
                byte[] data = server.GetIncomingDataBufferForSpecificClient(clientIndex);
                if (data == null)
                {
                    CloseClient(server, clientIndex, state);
                    return;
                }
                // Math.Min keeps the copy inside the returned buffer even if the reported count is
                // larger.
                int count = Math.Min(bytesReceived, data.Length);
                // ASCII decoding turns each byte into exactly one char, with non-ASCII bytes
                // becoming '?', so character counts equal byte counts and Content-Length and the
                // size limits stay byte-accurate.
                string chunk = Encoding.ASCII.GetString(data, 0, count);

                lock (_sync)
                {
                    // The lock and reference check make sure only the current registration
                    // appends, and nothing is added once a complete request has been handed off.
                    if (_disposed || !_requests.TryGetValue(clientIndex, out ClientRequestState current) || !ReferenceEquals(state, current) || state.Processing) return;
                    state.Raw.Append(chunk);
                    // For example, once 20485 characters have arrived, the client gets 413 and is
                    // closed, without the text being parsed.
                    if (state.Raw.Length > MaxRequestBytes)
                    {
                        Write(server, clientIndex, 413, "Payload Too Large", "text/plain; charset=utf-8", "Request too large.", false, null, state);
                        return;
                    }
                }

                HttpRequest request;
                int parseError;
                string parseMessage;
                // The whole buffered text is parsed from the start on every chunk. The parse works
                // on a copy taken outside the lock, which is possible because only this receive
                // path appends, one receive at a time.
                if (!TryParseRequest(state.Raw.ToString(), out request, out parseError, out parseMessage))
                {
                    // An error code of 0 means the headers or body are not complete yet, so
                    // another receive is posted.
                    if (parseError == 0)
                    {
                        ReceiveMore(server, clientIndex, state);
                        return;
                    }
                    // Turns the parse error code into the reason phrase. For example, 411 becomes
                    // "Length Required", and any code not listed, which here means 400, becomes
                    // "Bad Request".
                    Write(server, clientIndex, parseError, parseError == 413 ? "Payload Too Large" : parseError == 501 ? "Not Implemented" : parseError == 415 ? "Unsupported Media Type" : parseError == 411 ? "Length Required" : "Bad Request", "text/plain; charset=utf-8", parseMessage, false, null, state);
                    return;
                }

                lock (_sync)
                {
                    if (_disposed || !_requests.TryGetValue(clientIndex, out ClientRequestState current) || !ReferenceEquals(state, current) || state.Processing) return;
                    // Once Processing is set, ReceiveMore and DataReceived ignore this state and
                    // ExpireRequests no longer times it out. Until Write or CloseClient removes
                    // it, handling is left to the worker.
                    state.Processing = true;
                }
                // Handling runs on the thread pool so the socket callback returns quickly. If the
                // work item cannot be queued, the connection is closed with no response.
                if (!ThreadPool.QueueUserWorkItem(delegate(object ignored)
                    {
                        try
                        {
                            lock (_sync)
                            {
                                // Checked again on the worker because Dispose or CloseClient may
                                // have run between queueing and execution.
                                if (_disposed || !_requests.TryGetValue(clientIndex, out ClientRequestState current) || !ReferenceEquals(state, current)) return;
                            }
                            HandleRequest(server, clientIndex, request, state);
                        }
                        catch
                        {
                            // Any exception from handling drops the connection without a response.
                            CloseClient(server, clientIndex, state);
                        }
                    }))
                {
                    CloseClient(server, clientIndex, state);
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text, then tries a 500. If writing that also throws, the
                // client is simply closed.
                Log("PririVio HTTP request failed: " + ex.ToString());
                try
                {
                    Write(server, clientIndex, 500, "Internal Server Error", "text/plain; charset=utf-8", "The licensing request could not be processed.", false, null, state);
                }
                catch
                {
                    CloseClient(server, clientIndex, state);
                }
            }
        }

        /// <summary>
        /// Routes a parsed request by normalized path. Root requests are redirected, all other
        /// paths must pass the Host and Origin checks, POST goes to HandlePost, and GET and HEAD
        /// are served from fixed routes with a 404 fallback.
        /// </summary>
        private void HandleRequest(TCPServer server, uint clientIndex, HttpRequest request, ClientRequestState state)
        {
            string path = NormalizePath(request.Path);
            // This comparison is case-sensitive, but TryParseRequest has already upper-cased the
            // method. An empty path here also covers absolute URLs that NormalizePath could not
            // parse.
            if ((request.Method == "GET" || request.Method == "HEAD")
                && (path.Length == 0 || path == "index.html"))
            {
                // Even the redirect requires a valid Host and Origin. Failure gets plain text
                // rather than the status page, and no snapshot is read.
                if (LocalRequestError(request) != null)
                {
                    Write(server, clientIndex, 403, "Forbidden", "text/plain; charset=utf-8", "Use the processor IP and port directly.", request.Method == "HEAD", null, state);
                    return;
                }
                // The Location header is a relative /Licensing, so the browser stays on the same
                // host and port.
                Write(server, clientIndex, 302, "Found", "text/plain; charset=utf-8", "Open licensing.", request.Method == "HEAD", new Dictionary<string, string> { { "Location", "/Licensing" } }, state);
                return;
            }

            if (_client == null)
            {
                Write(server, clientIndex, 404, "Not Found", "text/plain; charset=utf-8", "Not found.", false, null, state);
                return;
            }

            // Any route other than the root redirect needs a Host naming this processor and a
            // matching Origin, if one is sent. The category returned by LocalRequestError is
            // logged together with a random reference that is also shown on the 403 page, so a
            // user's report can be matched to the log line.
            string localError = LocalRequestError(request);
            if (localError != null)
            {
                string reference = Guid.NewGuid().ToString("N");
                Log("licensing correlation=" + reference + " local_status=403 upstream_status=none category=" + localError);
                Write(server, clientIndex, 403, "Forbidden", "text/html; charset=utf-8", BuildPage("The browser could not verify this local page. No AWS request was sent. Open the processor address directly. Reference: " + reference), false, null, state);
                return;
            }

            // POST is sent on before the GET/HEAD check, so a POST never receives the generic 405
            // with plain text.
            bool head = string.Equals(request.Method, "HEAD", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                HandlePost(server, clientIndex, path, request, state);
                return;
            }
            // Any other method, such as PUT or DELETE, gets 405 with Allow: GET, HEAD.
            if (!string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase) && !head)
            {
                Write(server, clientIndex, 405, "Method Not Allowed", "text/plain; charset=utf-8", "Method not allowed.", head, new Dictionary<string, string> { { "Allow", "GET, HEAD" } }, state);
                return;
            }

            if (path == "licensing")
            {
                // Only this response passes X-Frame-Options SAMEORIGIN. Write turns that into
                // frame-ancestors 'self', while every other response gets DENY and 'none'.
                Write(server, clientIndex, 200, "OK", "text/html; charset=utf-8", BuildPage(), head, new Dictionary<string, string> { { "X-Frame-Options", "SAMEORIGIN" } }, state);
                return;
            }
            if (path == "license-ui.js")
            {
                // The same script that is inlined into the page is also served as a file. The CSP
                // hash in Write allows the inline copy, and 'self' allows the file.
                Write(server, clientIndex, 200, "OK", "application/javascript; charset=utf-8", LicenseUiScript, head, null, state);
                return;
            }
            if (path == "styles.css")
            {
                Write(server, clientIndex, 200, "OK", "text/css; charset=utf-8", Css, head, null, state);
                return;
            }
            if (path == "health")
            {
                // Plain-text health line with the package code and processor model.
                Write(server, clientIndex, 200, "OK", "text/plain; charset=utf-8", "OK " + _client.PackageCode + " model=" + PririVioLicenseClient.GetProcessorModel(), head, null, state);
                return;
            }
            if (path == "api/license/diagnostics")
            {
                // The Content-Disposition header makes browsers save the support JSON as
                // licensing-support.json instead of showing it.
                Write(server, clientIndex, 200, "OK", "application/json; charset=utf-8", BuildSupportDiagnosticsJson(), head, new Dictionary<string, string> { { "Content-Disposition", "attachment; filename=licensing-support.json" } }, state);
                return;
            }
            if (path == "api/license")
            {
                // Returns the whole client snapshot as compact JSON, with property names taken
                // from the snapshot's members.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(_client.GetSnapshot(), Newtonsoft.Json.Formatting.None);
                Write(server, clientIndex, 200, "OK", "application/json; charset=utf-8", json, head, null, state);
                return;
            }
            Write(server, clientIndex, 404, "Not Found", "text/plain; charset=utf-8", "Not found.", head, null, state);
        }

        /// <summary>
        /// Only POST /api/license/check does anything. It needs the current page token in
        /// X-PririVio-Check and runs the check synchronously on the pool thread. Any other POST
        /// path gets 405 with the status page and a notice that no action was sent.
        /// </summary>
        private void HandlePost(TCPServer server, uint clientIndex, string path, HttpRequest request, ClientRequestState state)
        {
            if (path == "api/license/check")
            {
                string token;
                // The header lookup ignores case because the header dictionary uses
                // OrdinalIgnoreCase. A token repeated in two headers is joined with a comma by the
                // parser and so no longer matches.
                if (string.IsNullOrEmpty(_csrfToken) || !request.Headers.TryGetValue("X-PririVio-Check", out token) || token != _csrfToken)
                {
                    Write(server, clientIndex, 403, "Forbidden", "application/json; charset=utf-8", "{\"message\":\"Refresh the processor page before checking.\"}", false, null, state);
                    return;
                }
                PririVioLicenseClient.OperationResult result = _client.CheckLicense();
                // The answer is 202 with only the check result's Message in JSON. Later state is
                // read through the snapshot endpoints.
                Write(server, clientIndex, 202, "Accepted", "application/json; charset=utf-8", Newtonsoft.Json.JsonConvert.SerializeObject(new { message = result.Message }), false, null, state);
                return;
            }
            Write(server, clientIndex, 405, "Method Not Allowed", "text/html; charset=utf-8", BuildPage("No license action was sent. License ownership and removal are managed in PririVio."), false, new Dictionary<string, string> { { "Allow", "GET, HEAD" } }, state);
        }

        /// <summary>
        /// Turns the snapshot's check status into the "Last check result" text. An in-progress
        /// check takes priority over any stored status, and a status not listed falls through to
        /// the waiting text.
        /// </summary>
        private static string LicenseCheckText(PririVioLicenseClient.Snapshot s)
        {
            if (s.LicenseCheckInProgress) return "Checking AWS";
            if (s.LicenseCheckStatus == "WaitingForConnection") return "AWS could not be reached; saved license state is retained";
            if (s.LicenseCheckStatus == "HistoricalRecoveryRequired") return "An earlier saved operation requires recovery";
            if (s.LicenseCheckStatus == "NotAssigned") return "No eligible license assignment was confirmed";
            if (s.LicenseCheckStatus == "AuthenticationRequired" || s.LicenseCheckStatus == "RecoveryRequired") return "Device identity or earlier operation needs PririVio support";
            if (s.LicenseCheckStatus == "ConfirmationPending") return "Waiting for matching confirmation";
            if (s.LicenseCheckStatus == "LicenseConfirmed") return "License confirmed";
            if (s.LicenseCheckStatus == "StopConfirmed") return "License removal confirmed";
            if (s.LicenseCheckStatus == "StopCancelled") return s.RuntimeLicensed && !s.CommissioningTrialActive ? "Request cancelled; your saved license is running" : "Request cancelled; current license needs confirmation";
            if (s.LicenseCheckStatus == "CloudChecked") return "AWS status checked";
            if (s.LicenseCheckStatus == "CloudCheckUnconfirmed") return "The check could not be confirmed; saved state is retained";
            return "Waiting for the next license check";
        }


        /// <summary>
        /// Parses the accumulated text into a request. It returns false with errorStatus 0 while
        /// more data is needed, false with an HTTP status and message when the request must be
        /// refused, and true with a request when complete.
        /// </summary>
        private bool TryParseRequest(string raw, out HttpRequest request, out int errorStatus, out string error)
        {
            request = null;
            errorStatus = 0;
            error = string.Empty;
            if (raw == null) raw = string.Empty;
            int split = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0)
            {
                // With no header terminator yet but more than 16384 characters received, the
                // request is refused without waiting for more data.
                if (raw.Length > MaxHeaderBytes)
                {
                    errorStatus = 413;
                    error = "HTTP headers are too large.";
                }
                return false;
            }
            // split is the index of the separator, which is the header block's length in
            // characters.
            if (split > MaxHeaderBytes)
            {
                errorStatus = 413;
                error = "HTTP headers are too large.";
                return false;
            }
            string[] lines = raw.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0)
            {
                errorStatus = 400;
                error = "Missing HTTP request line.";
                return false;
            }
            // The request line is split into at most three parts, and the third must start with
            // "HTTP/". For example, "GET /a b HTTP/1.1" gives a third part of "b HTTP/1.1" and is
            // rejected, so targets containing spaces get 400.
            string[] first = lines[0].Split(new[] { ' ' }, 3);
            if (first.Length != 3 || first[2].IndexOf("HTTP/", StringComparison.OrdinalIgnoreCase) != 0)
            {
                errorStatus = 400;
                error = "Invalid HTTP request line.";
                return false;
            }
            // Header names ignore case, so "host" and "Host" are the same key.
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                int colon = line.IndexOf(':');
                // A header with no colon, or one that starts with a colon, makes the whole request
                // invalid.
                if (colon <= 0)
                {
                    errorStatus = 400;
                    error = "Invalid HTTP header.";
                    return false;
                }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                // Repeated headers are joined with a comma. For example, two Content-Length: 5
                // lines become "5,5", which int.TryParse rejects, giving 400.
                if (headers.ContainsKey(name)) headers[name] = headers[name] + "," + value;
                else headers[name] = value;
            }
            string encoding;
            // Any non-blank Transfer-Encoding gets 501, because only bodies sized by
            // Content-Length are read.
            if (headers.TryGetValue("Transfer-Encoding", out encoding) && !string.IsNullOrWhiteSpace(encoding))
            {
                errorStatus = 501;
                error = "Chunked request bodies are not supported.";
                return false;
            }
            string method = first[0].Trim().ToUpperInvariant();
            int length = 0;
            // Only POST reads a body. Other methods keep length 0, and any bytes after their
            // headers are ignored.
            if (method == "POST")
            {
                string value;
                if (!headers.TryGetValue("Content-Length", out value))
                {
                    errorStatus = 411;
                    error = "POST requests require Content-Length.";
                    return false;
                }
                if (!int.TryParse(value, out length) || length < 0)
                {
                    errorStatus = 400;
                    error = "Invalid Content-Length.";
                    return false;
                }
                // A declared body over 4096 bytes is refused before any of it has to arrive.
                if (length > MaxFormBytes)
                {
                    errorStatus = 413;
                    error = "The submitted form is too large.";
                    return false;
                }
            }
            int bodyOffset = split + 4;
            // The whole declared body must be buffered before the request is complete. For
            // example, with the separator at index 100 and Content-Length 20, the body starts at
            // 104 and 124 characters are needed.
            if (raw.Length < bodyOffset + length) return false;
            string body = length == 0 ? string.Empty : raw.Substring(bodyOffset, length);
            // Path is the raw request target, and HandleRequest normalizes it. The method is
            // upper-case.
            request = new HttpRequest { Method = method, Path = first[1], Headers = headers, Body = body };
            return true;
        }

        /// <summary>
        /// Takes a fresh snapshot for each page, so every GET shows the current state.
        /// </summary>
        private string BuildPage(string notice = null)
        {
            PririVioLicenseClient.Snapshot s = _client.GetSnapshot();
            return BuildSnapshotPage(s, notice);
        }

        /// <summary>
        /// Builds the whole status page from one snapshot. Every snapshot string goes through Html,
        /// and the page inlines Css and LicenseUiScript, whose hashes Write places in the
        /// Content-Security-Policy.
        /// </summary>
        private string BuildSnapshotPage(PririVioLicenseClient.Snapshot s, string notice)
        {
            // True only when licensed outside the test allowance. It picks the button label and
            // the help text under the actions.
            bool paidLicenseRunning = s.RuntimeLicensed && !s.CommissioningTrialActive;
            string licenseCheckAction = paidLicenseRunning ? "Deactivate your licence here" : "Check your licence here";
            // A positional JSON array that is HTML-encoded into data-status. Values are identified
            // only by index, so inserting or reordering one moves every later value.
            // CloudRecoveryProblem is reduced to a present/absent flag rather than its text.
            string pageState = Newtonsoft.Json.JsonConvert.SerializeObject(new object[] { s.Status, s.ConnectivityStatus, s.CloudConfirmationState, s.LocalOperation, s.RuntimeLicensed, s.CommissioningTrialActive, s.EntitlementStatus, s.ActivationStatus, s.CommissioningTrialRemainingMinutes, s.BuildId, s.NextCheckInMinutes, !string.IsNullOrEmpty(s.CloudRecoveryProblem), s.LicenseCheckStatus, s.LicenseCheckInProgress, s.AwsReachability, s.NextAutomaticCheckMinutes, s.LicenseKind, s.AuthenticatedAwsOnline, s.HintRecoveryId, s.HintRecoveryStatus });
            StringBuilder html = new StringBuilder(8192);
            html.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
            html.Append("<title>").Append(Html(s.PackageName)).Append(" License Status</title><style>")
                .Append(Css)
                .Append("</style></head><body><main class=\"shell\" id=\"licensing-status\" data-status=\"")
                .Append(Html(pageState))
                .Append("\">");
            // The notice card appears only when a caller supplies text, as on the 403 and 405
            // pages.
            if (!string.IsNullOrEmpty(notice)) html.Append("<section class=\"card notice\" role=\"status\"><p>").Append(Html(notice)).Append("</p></section>");
            html.Append("<section class=\"hero\"><div><p class=\"eyebrow\">PririVio Licensing</p><h1>")
                .Append(Html(s.PackageName))
                .Append("</h1><p class=\"subtitle\">Manage this processor’s license in PririVio.</p></div>");
            html.Append("<div class=\"status-stack\" aria-label=\"License and AWS connection\"><span class=\"chip ")
                .Append(StatusClass(s))
                .Append("\">")
                .Append(Html(StatusText(s)))
                .Append("</span><span class=\"chip ")
                .Append(ConnectionClass(s))
                .Append("\">")
                .Append(Html(ConnectionText(s)))
                .Append("</span></div></section>");
            html.Append("<section class=\"metrics\">");
            Metric(html, "Package", s.PackageCode, true);
            // The test allowance wins over licensed state. A running license is labelled
            // Grandfather or Paid by LicenseKind, and anything else shows Stopped.
            Metric(html, "Operation", s.CommissioningTrialActive ? "Test allowance" : (s.RuntimeLicensed ? (s.LicenseKind == "Grandfather" ? "Grandfather license running" : "Paid license running") : "Stopped"), false);
            // During the test allowance this shows the remaining time. Otherwise an unconfirmed
            // cloud action wins, a negative value reads "Not scheduled", 0 reads "Due", and 90
            // would read "1h 30m".
            Metric(html, s.CommissioningTrialActive ? "Test time remaining" : "Next automatic check", s.CommissioningTrialActive ? FormatMinutes(s.CommissioningTrialRemainingMinutes) : (s.CloudActionPending ? "Result not confirmed" : (s.NextAutomaticCheckMinutes < 0 ? "Not scheduled" : (s.NextAutomaticCheckMinutes == 0 ? "Due" : FormatMinutes(s.NextAutomaticCheckMinutes)))), false);
            Metric(html, "License", s.LocalLicenseLabel ?? "Not active", true);
            html.Append("</section>");

            html.Append("<section class=\"card\"><div class=\"card-head\"><p class=\"eyebrow\">Processor</p><h2>License status</h2></div>");
            html.Append("<div class=\"panel-body\">");
            html.Append("<div class=\"processor-identity\"><label for=\"processor-mac\">Processor MAC address</label>")
                .Append("<div class=\"input-row mac-row\"><input id=\"processor-mac\" class=\"code\" type=\"text\" value=\"")
                .Append(Html(s.ProcessorMac))
                .Append("\" readonly><button id=\"copy-processor-mac\" class=\"button secondary\" type=\"button\">Copy MAC</button></div><p id=\"mac-copy-status\" class=\"help feedback\" role=\"status\" aria-live=\"polite\"></p></div>");
            // The model line is left out when the model is blank or the literal "UNKNOWN".
            if (!string.IsNullOrWhiteSpace(s.ProcessorModel) && s.ProcessorModel != "UNKNOWN")
                html.Append("<p class=\"help\">Processor: ").Append(Html(s.ProcessorModel)).Append("</p>");
            if (s.LicenseKind == "Grandfather")
            {
                html.Append("<div class=\"license-intro\"><h3>Grandfather license</h3><p>Approved through PririVio grandfather licensing. Existing account ownership is preserved.</p></div>");
            }
            else
            {
                html.Append("<div class=\"license-intro\"><h3>Processor license</h3><p>Purchased licenses are assigned to this processor in PririVio.</p></div>");
            }
            html.Append("<div class=\"details\">");
            Detail(html, "Last known license", DisplayLicenseState(s.EntitlementStatus), LicenseStateTone(s.EntitlementStatus));
            Detail(html, s.LicenseKind == "Grandfather" ? "License activation" : "Paid activation", DisplayLicenseState(s.ActivationStatus), LicenseStateTone(s.ActivationStatus));
            Detail(html, "Driver", s.CommissioningTrialActive ? "Test allowance running" : (s.RuntimeLicensed ? "Running" : "Stopped"), s.CommissioningTrialActive ? "warn" : (s.RuntimeLicensed ? "good" : "bad"));
            // A recovery id whose status is anything other than "reconciled" counts as needing
            // recovery and takes the place of the confirmation text in the main card.
            bool hintRequiresRecovery = !string.IsNullOrEmpty(s.HintRecoveryId) && s.HintRecoveryStatus != "reconciled";
            // When true, the Confirmed or Cancelled message goes in the side aside instead of the
            // main card. The two AppendConfirmation calls exclude each other, so the message
            // appears at most once.
            bool historyCardVisible = !hintRequiresRecovery && !s.CloudActionPending &&
                (s.CloudConfirmationState == "Confirmed" || s.CloudConfirmationState == "Cancelled");
            bool currentLicenseReady = s.RuntimeLicensed && !s.CommissioningTrialActive &&
                !s.CloudActionPending && !s.LocalOperationPending && !hintRequiresRecovery &&
                string.IsNullOrEmpty(s.CloudRecoveryProblem);
            // Green only for a ready paid or grandfather license, amber for the trial or any
            // pending or recovery condition, and neutral otherwise, such as a stopped license with
            // no pending work.
            string currentTone = currentLicenseReady ? "good" :
                (s.CommissioningTrialActive || s.CloudActionPending || s.LocalOperationPending || hintRequiresRecovery) ? "warn" : "neutral";
            html.Append("</div><div class=\"message-grid")
                .Append(historyCardVisible ? " has-history" : string.Empty)
                .Append("\"><section class=\"current-status ")
                .Append(currentTone)
                .Append("\" aria-label=\"Current processor status\"><div class=\"status-heading\"><span class=\"status-icon\" aria-hidden=\"true\">")
                .Append(currentLicenseReady ? "&#10003;" : (currentTone == "warn" ? "!" : "&#8212;"))
                .Append("</span><div class=\"status-copy\">");
            if (hintRequiresRecovery)
            {
                html.Append("<h3>Historical request needs administrator recovery</h3><p class=\"help\">Your original record is preserved. PririVio must approve and confirm its recovery before automatic licensing can continue.</p>")
                    .Append("<p class=\"help\">Recovery reference: ").Append(Html(s.HintRecoveryId)).Append(". Status: ").Append(Html(s.HintRecoveryStatus)).Append(".</p>");
            }
            else if (!historyCardVisible)
            {
                AppendConfirmation(html, s);
            }
            // A pending or unconfirmed local operation replaces the running or stopped heading.
            // While a cloud action is pending, no heading is added here because AppendConfirmation
            // has already written the pending text.
            if (s.LocalOperationPending || s.LocalOperation == "ActivationUnconfirmed")
            {
                html.Append("<h3>Previous request not confirmed</h3><p class=\"help\">An earlier license request is still being resolved. Keep this processor online and check its status in PririVio.</p>");
            }
            else if (!s.CloudActionPending)
            {
                if (s.RuntimeLicensed && !s.CommissioningTrialActive)
                    html.Append(s.LicenseKind == "Grandfather" ? "<h3>Your grandfather license is running</h3>" : "<h3>Your paid license is running</h3>");
                else if (s.CommissioningTrialActive)
                    html.Append("<h3>24-hour test allowance</h3><p class=\"help\">This test allowance is separate from a paid license. Check PririVio for this processor’s license and assignment.</p>");
                else
                    html.Append("<h3>Paid activation is stopped</h3><p class=\"help\">A purchased or administrator-approved license is applied through AWS discovery. An eligible package reload or processor reboot may start another 24-hour test period. Saved identity, storage and session restrictions still apply.</p>");
            }
            if (!string.IsNullOrEmpty(s.CloudRecoveryProblem))
                html.Append("<p class=\"help\">PririVio could not confirm an earlier request. Contact support to reconcile it; no cancellation or new activation has been assumed.</p>");
            html.Append("<p class=\"help continuity-note\">A missed cloud check-in does not stop your existing ")
                .Append(s.LicenseKind == "Grandfather" ? "license." : "paid license.")
                .Append("<br>Cloud access alone does not confirm a license action.</p></div></div>");
            // Unlike the metric above, 0 minutes shows here as "0m" through FormatMinutes, and a
            // negative value has extra wording while a paid license is running.
            html.Append("<dl class=\"check-details\"><div><dt>Last check result</dt><dd>").Append(Html(LicenseCheckText(s))).Append("</dd></div><div><dt>Next automatic check</dt><dd>")
                .Append(s.NextAutomaticCheckMinutes < 0 ? (s.RuntimeLicensed && !s.CommissioningTrialActive ? "Not scheduled while licensed" : "Not scheduled") : Html(FormatMinutes(s.NextAutomaticCheckMinutes)))
                .Append("</dd></div></dl></section>");
            if (historyCardVisible)
            {
                html.Append("<aside class=\"history-note\" aria-label=\"Earlier license action\"><span class=\"history-icon\" aria-hidden=\"true\">&#8630;</span><div>");
                AppendConfirmation(html, s);
                html.Append("</div></aside>");
            }
            // The page token sits in a data attribute for the script to send back in
            // X-PririVio-Check. The button starts disabled while a check is already in progress.
            html.Append("</div></div><div class=\"action-band\"><div class=\"actions\"><button id=\"check-license\" type=\"button\" class=\"button primary\" data-request-token=\"")
                .Append(Html(_csrfToken))
                .Append("\"")
                .Append(s.LicenseCheckInProgress ? " disabled" : string.Empty)
                .Append(">")
                .Append(Html(licenseCheckAction))
                .Append("</button>");
            html.Append("<a class=\"button secondary\" href=\"/Licensing\">Refresh status</a>");
            // The account link comes from the snapshot, is HTML-encoded, and opens in a new tab
            // with noopener and noreferrer.
            html.Append("<div class=\"manage-action\"><a class=\"button secondary\" href=\"")
                .Append(Html(s.AccountUrl))
                .Append("\" target=\"_blank\" rel=\"noopener noreferrer\">Manage or purchase <span aria-hidden=\"true\">&#8599;</span></a></div></div><p id=\"check-license-result\" class=\"help feedback\" role=\"status\" aria-live=\"polite\"></p>");
            html.Append("<p class=\"action-help\">")
                .Append(paidLicenseRunning
                    ? "This button only checks AWS for an existing license change. Set any intended release in PririVio first. Clicking here does not request deactivation or remove the saved license."
                    : "Check AWS now, or leave this processor online for hourly checks. Checking does not restart the test allowance.")
                .Append(" Existing AWS pending, confirmation and cancellation rules still apply.</p>");
            html.Append("<details class=\"status-notes\"><summary>About this status</summary><p>License details above show the processor’s last known status. AWS contact status: ")
                .Append(Html(ConnectionText(s))).Append(". This is not a continuous connection test. Routine cloud polling stops while a paid license is active; known pending operations may still need completion. License status and the driver’s running state are shown separately.</p></details>");
            html.Append("</div></section>");
            // The script is placed after the markup at the end of body, and its exact text must
            // match the hash that Write puts in script-src.
            html.Append("<footer>Driver version ").Append(Html(s.DriverVersion)).Append(" · Build ").Append(Html(s.BuildId)).Append("</footer></main><script>")
                .Append(LicenseUiScript)
                .Append("</script></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Builds the downloadable support JSON from one snapshot plus the client's runtime
        /// diagnostics, indented for reading. Property names come from the snapshot members, and
        /// diagnosticsVersion marks the layout.
        /// </summary>
        private string BuildSupportDiagnosticsJson()
        {
            PririVioLicenseClient.Snapshot s = _client.GetSnapshot();
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                diagnosticsVersion = 1,
                s.BuildId,
                s.DriverVersion,
                s.PackageCode,
                s.LocalOperation,
                s.CloudActionPending,
                s.CloudConfirmationState,
                s.CloudSavedEventId,
                s.CloudSavedOperationSequence,
                s.CloudSequenceSeen,
                s.DriverSessionId,
                s.HintRecoveryId,
                s.HintRecoveryStatus,
                s.SharedContractSha256,
                s.AuthenticatedAwsContactUtc,
                s.AuthenticatedAwsOnline,
                s.LocalGeneration,
                s.SavedControlGeneration,
                s.SavedReceiptGeneration,
                s.OriginalReceiptGeneration,
                s.CloudProtocol,
                s.CloudOutcome,
                s.CloudAcknowledged,
                s.CloudHasOperationCapability,
                s.CloudHasAcknowledgementCapability,
                s.CloudHasSavedActivationCredential,
                s.LastCloudAction,
                s.LastCloudRequestId,
                s.LastCloudHttpStatusCode,
                s.LastCloudAttemptUtc,
                s.LastCloudAttemptCategory,
                s.ConnectivityStatus,
                s.ActivationStatus,
                s.EntitlementStatus,
                s.RuntimeLicensed,
                s.CommissioningTrialActive,
                CurrentLicenseEvidenceBasis = "Saved processor observation; not proof of the current AWS assignment",
                Diagnostics = _client.GetRuntimeDiagnostics(),
                NoCredentialValues = true
            }, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Writes the cloud confirmation block, or nothing unless a cloud action is pending or the
        /// state is Cancelled or Confirmed. The RecoveryRequired, CompletionRecoveryRequired,
        /// TimedOut and waiting branches are therefore reached only while CloudActionPending is
        /// true, and the protocol name "deadline-actions-v4" chooses between two wordings.
        /// </summary>
        private static void AppendConfirmation(StringBuilder html, PririVioLicenseClient.Snapshot s)
        {
            if (!s.CloudActionPending && s.CloudConfirmationState != "Cancelled" && s.CloudConfirmationState != "Confirmed") return;
            html.Append("<div id=\"cloud-confirmation\" role=\"status\" data-state=\"").Append(Html(s.CloudConfirmationState)).Append("\"><h3>");
            if (s.CloudConfirmationState == "Cancelled")
                html.Append(s.CloudProtocol == "deadline-actions-v4" ? "Request cancelled</h3><p class=\"help\">" : "Request cancelled — assignment preserved</h3><p class=\"help\">")
                    .Append(s.RuntimeLicensed && !s.CommissioningTrialActive ? "Your current paid license is running." : (s.CommissioningTrialActive ? "The test allowance from this reload is running separately from paid licensing." : (s.CloudProtocol == "deadline-actions-v4" ? "PririVio cancelled this request. Current paid permission still needs matching confirmation." : "The historical request was cancelled by AWS. Its applied stop has not been automatically undone.")));
            else if (s.CloudConfirmationState == "RecoveryRequired")
                html.Append("Request cancelled — assignment preserved</h3><p class=\"help\">PririVio confirmed cancellation. Local license recovery is retrying; check processor storage if it does not complete.");
            else if (s.CloudConfirmationState == "Confirmed")
                html.Append("Earlier license removal confirmed</h3><p class=\"help\">The matching removal completed. Current licensed or trial operation is shown separately above.");
            else if (s.CloudConfirmationState == "CompletionRecoveryRequired")
                html.Append("Cloud stop committed — local cleanup pending</h3><p class=\"help\">The paid stop is committed. Processor storage recovery must finish before local completion can be reported; any reload trial is separate.");
            else if (s.CloudConfirmationState == "TimedOut")
                html.Append("Outcome not confirmed — reconnecting</h3><p class=\"help\">The final result could not be confirmed. Reconnect to PririVio to check its status. No cancellation is assumed.");
            else if (s.CloudProtocol == "deadline-actions-v4")
                html.Append("Waiting for PririVio’s result</h3><p class=\"help\">PririVio allows 20 seconds for confirmation. If the request is cancelled, this processor must receive and save that result before its saved paid license can resume. Keep it online; an elapsed timer alone cannot confirm the outcome.");
            else
                html.Append("Cloud stop request — waiting for processor confirmation</h3><p class=\"help\">Keep this processor online. The result is final only after PririVio confirms it. Lost replies remain pending and retry the same saved operation. A timeout does not undo the stop.");
            // Each branch above leaves a heading closed and a help paragraph open, and this closes
            // that paragraph and the outer div.
            html.Append("</p></div>");
        }

        /// <summary>
        /// Builds and sends one complete response, then closes the connection. Standard no-cache
        /// and security headers are always added, with X-Frame-Options, Referrer-Policy and
        /// Content-Security-Policy defaults skipped when the caller supplies its own. Nothing is
        /// sent if the state is no longer current.
        /// </summary>
        private void Write(TCPServer server, uint clientIndex, int statusCode, string statusDescription, string contentType, string body, bool head, IDictionary<string, string> extraHeaders, ClientRequestState state)
        {
            string payload = body ?? string.Empty;
            // Content-Length counts UTF-8 bytes, not characters. For example, the typographic
            // apostrophe in the page text takes 3 bytes.
            byte[] bodyBytes = Encoding.UTF8.GetBytes(payload);
            StringBuilder headers = new StringBuilder(1024);
            headers.Append("HTTP/1.1 ").Append(statusCode).Append(' ').Append(statusDescription).Append("\r\n");
            headers.Append("Content-Type: ").Append(contentType).Append("\r\n");
            headers.Append("Content-Length: ").Append(bodyBytes.Length).Append("\r\n");
            headers.Append("Connection: close\r\n");
            headers.Append("Cache-Control: no-store\r\n");
            headers.Append("Pragma: no-cache\r\n");
            headers.Append("X-Content-Type-Options: nosniff\r\n");
            if (extraHeaders == null || !extraHeaders.ContainsKey("X-Frame-Options")) headers.Append("X-Frame-Options: DENY\r\n");
            if (extraHeaders == null || !extraHeaders.ContainsKey("Referrer-Policy")) headers.Append("Referrer-Policy: same-origin\r\n");
            headers.Append("Permissions-Policy: camera=(), microphone=(), geolocation=()\r\n");
            // Hashes of Css and LicenseUiScript are computed on every call, so inline style and
            // script are allowed only with their exact current text. frame-ancestors becomes
            // 'self' only when the caller passed X-Frame-Options SAMEORIGIN.
            if (extraHeaders == null || !extraHeaders.ContainsKey("Content-Security-Policy"))
                headers.Append("Content-Security-Policy: default-src 'self'; style-src 'self' 'sha256-")
                    .Append(ContentHash(Css))
                    .Append("'; img-src 'none'; script-src 'self' 'sha256-")
                    .Append(ContentHash(LicenseUiScript))
                    .Append("'; form-action 'none'; base-uri 'none'; frame-ancestors ")
                    .Append(extraHeaders != null && extraHeaders.ContainsKey("X-Frame-Options") && extraHeaders["X-Frame-Options"] == "SAMEORIGIN" ? "'self'" : "'none'")
                    .Append("\r\n");
            // Caller headers come after the defaults, and a null value is written as empty.
            if (extraHeaders != null)
            {
                foreach (KeyValuePair<string, string> item in extraHeaders)
                    headers.Append(item.Key).Append(": ").Append(item.Value ?? string.Empty).Append("\r\n");
            }
            headers.Append("\r\n");
            // The header block is ASCII-encoded, so any non-ASCII character in a header value
            // would be sent as '?'.
            byte[] headerBytes = Encoding.ASCII.GetBytes(headers.ToString());
            // For HEAD only the headers are sent, but Content-Length still gives the size the body
            // would have had.
            byte[] response = new byte[headerBytes.Length + (head ? 0 : bodyBytes.Length)];
            Array.Copy(headerBytes, 0, response, 0, headerBytes.Length);
            if (!head && bodyBytes.Length > 0) Array.Copy(bodyBytes, 0, response, headerBytes.Length, bodyBytes.Length);
            // Sending under _sync with a reference check means a response goes only to the
            // registration it was built for. A failed send is only logged, and the client is
            // closed either way, as Connection: close promises.
            lock (_sync)
            {
                if (_disposed || !_requests.TryGetValue(clientIndex, out ClientRequestState current) || !ReferenceEquals(state, current)) return;
                SocketErrorCodes sent = server.SendData(clientIndex, response, 0, response.Length, SendTimeoutMs);
                if (sent != SocketErrorCodes.SOCKET_OK) Log("PririVio HTTP send returned " + sent.ToString() + " for client " + clientIndex.ToString() + ".");
                CloseClient(server, clientIndex, state);
            }
        }

        /// <summary>
        /// Timer callback. It collects, under the lock, requests that are not being handled and are
        /// at least 30 seconds old, measured from connection time rather than last data. It closes
        /// them outside the snapshot loop and re-arms the listener if the server still reports
        /// listening.
        /// </summary>
        private void ExpireRequests(object ignored)
        {
            List<KeyValuePair<uint, ClientRequestState>> expired = new List<KeyValuePair<uint, ClientRequestState>>();
            TCPServer server;
            lock (_sync)
            {
                if (_disposed) return;
                server = _server;
                foreach (KeyValuePair<uint, ClientRequestState> item in _requests)
                    if (!item.Value.Processing && item.Value.Age.ElapsedMilliseconds >= 30000) expired.Add(item);
            }
            foreach (KeyValuePair<uint, ClientRequestState> item in expired)
                CloseClient(server, item.Key, item.Value);
            if (server != null && (server.State & ServerState.SERVER_LISTENING) != 0) ReArmListener(server);
        }

        /// <summary>
        /// Line endings are normalized to \n before hashing, so the hash matches text whose CR LF
        /// pairs have become LF. The base64 SHA-256 is the form that a 'sha256-...' CSP source
        /// expects.
        /// </summary>
        private static string ContentHash(string content)
        {
            content = content.Replace("\r\n", "\n").Replace("\r", "\n");
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(content)));
        }

        private string TrustedHomeUrl()
        {
            string address = PririVioLicenseClient.GetLocalIPv4Address();
            if (!string.IsNullOrEmpty(address)) return "http://" + address + ":" + _port.ToString() + "/";
            return "/";
        }
        private string LocalRequestError(HttpRequest request)
        {
            string hostHeader;
            if (!request.Headers.TryGetValue("Host", out hostHeader))
                return "invalid_host";
            Uri hostUri;
            if (!Uri.TryCreate("http://" + hostHeader, UriKind.Absolute, out hostUri) ||
                hostUri.Port != _port || hostUri.UserInfo.Length != 0 ||
                hostUri.AbsolutePath != "/" || hostUri.Query.Length != 0 || hostUri.Fragment.Length != 0)
                return "invalid_host";
            string localAddress = PririVioLicenseClient.GetLocalIPv4Address();
            if (!string.Equals(hostUri.Host, localAddress, StringComparison.OrdinalIgnoreCase) &&
                hostUri.Host != "127.0.0.1" && hostUri.Host != "localhost")
                return "host_mismatch";

            string origin;
            // Origin is optional. When sent it must have the same scheme, host and port as Host
            // with no path, user info, query or fragment, and the literal "null" that browsers
            // send for opaque origins is refused.
            if (request.Headers.TryGetValue("Origin", out origin))
            {
                if (origin == "null") return "opaque_origin";
                Uri originUri;
                if (!Uri.TryCreate(origin, UriKind.Absolute, out originUri) ||
                    originUri.Scheme != hostUri.Scheme || originUri.Port != hostUri.Port ||
                    !string.Equals(originUri.Host, hostUri.Host, StringComparison.OrdinalIgnoreCase) ||
                    originUri.UserInfo.Length != 0 || originUri.AbsolutePath != "/" || originUri.Query.Length != 0 || originUri.Fragment.Length != 0)
                    return "origin_mismatch";
            }
            return null;
        }

        /// <summary>
        /// Removes and disconnects the client only if the given state is still the registered one,
        /// so calling it twice or with an old state does nothing. Afterwards it re-arms the
        /// listener if the server is still listening.
        /// </summary>
        private void CloseClient(TCPServer server, uint clientIndex, ClientRequestState state)
        {
            lock (_sync)
            {
                ClientRequestState current;
                if (!_requests.TryGetValue(clientIndex, out current) || !ReferenceEquals(state, current)) return;
                _requests.Remove(clientIndex);
                try { server.Disconnect(clientIndex); }
                catch { }
            }
            try { if ((server.State & ServerState.SERVER_LISTENING) != 0) ReArmListener(server); }
            catch { }
        }

        /// <summary>
        /// Per-connection request state. Raw holds the decoded text received so far, Age runs from
        /// connection and drives the 30-second expiry, and Processing is set once a whole request
        /// has been handed to a worker.
        /// </summary>
        private sealed class ClientRequestState
        {
            public readonly StringBuilder Raw = new StringBuilder(4096);
            public readonly Stopwatch Age = Stopwatch.StartNew();
            public bool Processing;
        }

        /// <summary>
        /// A parsed request. Method is upper-case, Path is the raw target, Headers ignores name
        /// case and joins repeats with commas, and Body is empty unless a POST declared a length.
        /// </summary>
        private sealed class HttpRequest
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Headers;
            public string Body;
        }
        /// <summary>
        /// Adds one metric cell. A blank value shows "Unknown", and code adds the monospace class.
        /// </summary>
        private static void Metric(StringBuilder html, string label, string value, bool code)
        {
            html.Append("<div class=\"metric\"><span>").Append(Html(label))
                .Append("</span><strong").Append(code ? " class=\"code\"" : string.Empty)
                .Append(">").Append(Html(SafeDisplay(value))).Append("</strong></div>");
        }
        /// <summary>
        /// The tone is written into the class attribute without encoding, so callers pass only the
        /// fixed names good, warn, bad or neutral.
        /// </summary>
        private static void Detail(StringBuilder html, string label, string value, string tone)
        {
            html.Append("<div class=\"detail\"><span>").Append(Html(label))
                .Append("</span><strong><i class=\"state-dot ")
                .Append(tone)
                .Append("\" aria-hidden=\"true\"></i>")
                .Append(Html(SafeDisplay(value)))
                .Append("</strong></div>");
        }

        /// <summary>
        /// Maps a license state word, ignoring case, to a tone class. Any word not listed,
        /// including null, is neutral.
        /// </summary>
        private static string LicenseStateTone(string value)
        {
            if (string.Equals(value, "active", StringComparison.OrdinalIgnoreCase)) return "good";
            if (string.Equals(value, "release", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "released", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "revoked", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "stopped", StringComparison.OrdinalIgnoreCase)) return "bad";
            if (string.Equals(value, "awaiting_receipt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "deactivation_pending", StringComparison.OrdinalIgnoreCase)) return "warn";
            return "neutral";
        }

        /// <summary>
        /// The order of checks decides the chip text. For example, an active test allowance shows
        /// "24-hour test allowance" even when Revoked is set, and a licensed status of OfflineGrace
        /// is caught before the general "Licensed".
        /// </summary>
        private static string StatusText(PririVioLicenseClient.Snapshot s)
        {
            if (s.CommissioningTrialActive) return "24-hour test allowance";
            if (s.Status == "ConfirmationPending") return s.CloudConfirmationState == "TimedOut" ? "Checking cloud result" : "Awaiting cloud confirmation";
            if (s.Revoked) return "Revoked";
            if (s.Status == "Deactivated") return "Offline / Deactivated";
            if (s.Status == "DeactivationPending" || s.Status == "DeactivationUnconfirmed") return "Awaiting cloud confirmation";
            if (s.Status == "CloudActionPending") return "Cloud stop confirmation pending";
            if (s.Status == "CheckInOverdue") return "Active — check-in overdue";
            if (s.Status == "Stopped") return "Stopped";
            if (s.RuntimeLicensed && string.Equals(s.Status, "OfflineGrace", StringComparison.OrdinalIgnoreCase)) return "Offline grace";
            if (s.RuntimeLicensed) return "Licensed";
            if (string.Equals(s.Status, "Checking", StringComparison.OrdinalIgnoreCase)) return "Checking";
            if (string.Equals(s.Status, "ActivationExpired", StringComparison.OrdinalIgnoreCase)) return "Expired";
            if (!s.KeyConfigured) return "License required";
            return "Not licensed";
        }

        /// <summary>
        /// Turns a stored state word into a label. For example, "deactivation_pending" becomes
        /// "Deactivation pending", and blank becomes "Unknown".
        /// </summary>
        private static string DisplayLicenseState(string value)
        {
            string display = SafeDisplay(value).Replace('_', ' ');
            return display.Length == 0 ? "Unknown" : char.ToUpperInvariant(display[0]) + display.Substring(1);
        }

        /// <summary>
        /// Chip colour in the same order as StatusText: trial first, then the bad states including
        /// a detected trial clock rollback, then licensed as good unless in offline grace, which is
        /// amber like Checking.
        /// </summary>
        private static string StatusClass(PririVioLicenseClient.Snapshot s)
        {
            if (s.CommissioningTrialActive) return "warn";
            if (s.Status == "Stopped" || s.Revoked || s.CommissioningTrialClockRollbackDetected || string.Equals(s.Status, "ActivationExpired", StringComparison.OrdinalIgnoreCase)) return "bad";
            if (s.RuntimeLicensed && !string.Equals(s.Status, "OfflineGrace", StringComparison.OrdinalIgnoreCase)) return "good";
            if (s.RuntimeLicensed || string.Equals(s.Status, "Checking", StringComparison.OrdinalIgnoreCase)) return "warn";
            return "neutral";
        }

        /// <summary>
        /// A recently confirmed authenticated contact comes first, then a recorded Offline result.
        /// "Polling stopped" appears only for a running paid license with no check or operation
        /// pending.
        /// </summary>
        private static string ConnectionText(PririVioLicenseClient.Snapshot s)
        {
            if (s.AuthenticatedAwsOnline) return "AWS contact recently confirmed";
            if (s.AwsReachability == "Offline") return "AWS unreachable at last check";
            if (s.RuntimeLicensed && !s.CommissioningTrialActive && !s.LicenseCheckInProgress
                && !s.CloudActionPending && !s.LocalOperationPending)
                return "AWS polling stopped";
            return "AWS not recently checked";
        }

        private static string ConnectionClass(PririVioLicenseClient.Snapshot s)
        {
            if (s.AuthenticatedAwsOnline) return "good";
            return s.AwsReachability == "Offline" ? "bad" : "neutral";
        }

        private static string NormalizePath(string requestPath)
        {
            if (string.IsNullOrWhiteSpace(requestPath)) return string.Empty;
            string value = requestPath.Trim().Replace('\\', '/');
            int query = value.IndexOf('?');
            if (query >= 0) value = value.Substring(0, query);
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Uri uri = new Uri(value);
                    value = uri.AbsolutePath;
                }
                catch
                {
                    return string.Empty;
                }
            }
            return value.Trim('/').ToLowerInvariant();
        }

        /// <summary>
        /// Fills the buffer from the system random generator and returns base64url text without
        /// padding. For example, 24 bytes give 32 characters.
        /// </summary>
        private static string CreateToken(int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static bool TokensMatch(string expected, string supplied)
        {
            return ConstantTimeEquals(expected, supplied);
        }
        private static bool ConstantTimeEquals(string left, string right)
        {
            if (left == null || right == null) return false;
            int difference = left.Length ^ right.Length;
            int length = Math.Max(left.Length, right.Length);
            for (int i = 0; i < length; i++)
            {
                char a = i < left.Length ? left[i] : '\0';
                char b = i < right.Length ? right[i] : '\0';
                difference |= a ^ b;
            }
            return difference == 0;
        }

        private static string UrlDecode(string value)
        {
            try { return Uri.UnescapeDataString((value ?? string.Empty).Replace("+", " ")); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Null becomes an empty string, and the result is safe to place in element text and in
        /// double-quoted attributes.
        /// </summary>
        private static string Html(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        /// <summary>
        /// Blank or whitespace-only values read "Unknown". Anything else is trimmed.
        /// </summary>
        private static string SafeDisplay(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
        }

        /// <summary>
        /// Splits minutes into days, hours and minutes, leaving out leading zero parts. For
        /// example, 1500 gives "1d 1h 0m", 45 gives "45m", and 0 or a negative value gives "0m".
        /// </summary>
        private static string FormatMinutes(int minutes)
        {
            if (minutes <= 0) return "0m";
            int days = minutes / (24 * 60);
            int hours = (minutes % (24 * 60)) / 60;
            int mins = minutes % 60;
            if (days > 0) return days.ToString() + "d " + hours.ToString() + "h " + mins.ToString() + "m";
            if (hours > 0) return hours.ToString() + "h " + mins.ToString() + "m";
            return mins.ToString() + "m";
        }

        private static string FormatUtc(DateTime? value)
        {
            if (!value.HasValue) return "Not issued";
            DateTime utc = value.Value;
            if (utc.Kind != DateTimeKind.Utc) utc = utc.ToUniversalTime();
            return utc.ToString("yyyy-MM-dd HH:mm 'UTC'");
        }

        /// <summary>
        /// Exceptions from the log delegate are swallowed so logging can never break a request,
        /// callback or timer path.
        /// </summary>
        private void Log(string message)
        {
            try { if (_log != null) _log(message ?? string.Empty); }
            catch { }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("PririVioLicenseWebServer");
        }

        /// <summary>
        /// Calling it twice does nothing the second time. Clearing _requests first makes every
        /// in-flight callback fail its reference check, and the timer is disposed before the
        /// listener is stopped and all clients are disconnected. Clearing the token makes any later
        /// POST check fail.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _started = false;
                _requests.Clear();
                if (_requestTimer != null) _requestTimer.Dispose();
                _requestTimer = null;
                if (_server != null)
                {
                    try { _server.Stop(); } catch { }
                    try { _server.DisconnectAll(); } catch { }
                    _server = null;
                }
                _csrfToken = null;
            }
        }
        /// <summary>
        /// One script text serves three uses: it is inlined into the page, served at
        /// /license-ui.js, and hashed into the script-src policy by Write.
        /// </summary>
        private static readonly string LicenseUiScript = LicenseDashboardControls.Script;
    }
}
