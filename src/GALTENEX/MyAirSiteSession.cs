/*
 * Shares one request path to a single unit's address among many subscribers, with at most one
 * request and one socket active at a time. Commands and polls feed StartNextRequest, which opens a
 * TCPClient, sends a GET with Connection: close and buffers replies in _rx until
 * TryExtractHttpBody finds a complete 2xx body; FinishCurrentRequest then closes the socket and
 * chains the next request. Poll bodies are parsed, cached and pushed to subscribers only when the
 * aircon section changed or the link was down, and a finished command triggers three follow-up
 * polls. Shared state is guarded by _sync, and subscriber callbacks run on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Newtonsoft.Json;

namespace GALTENEX
{
    internal sealed class MyAirSiteSession : IDisposable
    {
        /// <summary>
        /// Used for every connection and also written into the Host header.
        /// </summary>
        private const int MyAirPort = 2025;
        /// <summary>
        /// Serves as both the socket receive buffer size and the initial capacity of _rx; _rx can
        /// still grow past it when a reply spans several reads.
        /// </summary>
        private const int ReceiveBufferSize = 65536;
        /// <summary>
        /// Period of the background poll, which runs only while at least one subscriber is
        /// registered.
        /// </summary>
        private const int BackgroundPollMs = 10000;
        /// <summary>
        /// Covers the whole request from the start of connecting to a finished body, not each read;
        /// the timer is armed once per request in StartNextRequest.
        /// </summary>
        private const int RequestTimeoutMs = 5000;
        /// <summary>
        /// A new subscriber is handed the cached snapshot only if it is at most this old; otherwise
        /// a fresh poll is requested instead.
        /// </summary>
        private const int SubscriberCacheFreshMs = 3000;

        /// <summary>
        /// Guards every mutable field below; sockets are closed and subscriber callbacks run only
        /// after it is released.
        /// </summary>
        private readonly object                      _sync = new object();
        private readonly string                      _ipAddress;
        /// <summary>
        /// Order matters: the first entry owns every poll request and the poll dispatch gate.
        /// </summary>
        private readonly List<Device_Name_Transport>  _subscribers = new List<Device_Name_Transport>();
        /// <summary>
        /// Commands always start before a waiting poll, because StartNextRequest checks this queue
        /// first.
        /// </summary>
        private readonly Queue<PendingRequest>        _commandQueue = new Queue<PendingRequest>();
        /// <summary>
        /// Accumulates the response bytes of the current request; it is emptied whenever a request
        /// starts or finishes.
        /// </summary>
        private readonly MemoryStream                 _rx = new MemoryStream(ReceiveBufferSize);
        private readonly Timer                        _backgroundPollTimer;
        private readonly Timer                        _verificationTimer;
        private readonly Timer                        _requestTimeoutTimer;

        /// <summary>
        /// Socket of the in-flight request, replaced per request; callbacks compare their socket
        /// against it to discard events from an older one.
        /// </summary>
        private TCPClient _client;
        /// <summary>
        /// Request on the wire; together with _busy it keeps requests strictly one at a time.
        /// </summary>
        private PendingRequest _current;
        private DateTime _lastSnapshotUtc = DateTime.MinValue;
        private bool _busy;
        /// <summary>
        /// With _pollInFlight this collapses any number of poll triggers into at most one waiting
        /// poll and one running poll.
        /// </summary>
        private bool _pollRequested;
        private bool _pollInFlight;
        private bool _disposed;
        /// <summary>
        /// Position in the three-step verification sequence started by a finished command.
        /// </summary>
        private int _verificationStep;
        /// <summary>
        /// Last reported connection state; NotifyConnection fans out only when this changes.
        /// </summary>
        private bool _lastConnected;
        private MyAirSystemData _lastSnapshot;
        /// <summary>
        /// Serialised Aircons of the last published snapshot; setting it to null forces the next
        /// good poll to publish.
        /// </summary>
        private string _lastAirconFingerprint;

        internal int SubscriberCount { get { lock (_sync) { return _subscribers.Count; } } }

        /// <summary>
        /// Timers are created disarmed; the background poll starts only when the first subscriber
        /// registers.
        /// </summary>
        internal MyAirSiteSession(string ipAddress)
        {
            _ipAddress = ipAddress;
            _backgroundPollTimer = new Timer(BackgroundPollTick, null, Timeout.Infinite, Timeout.Infinite);
            _verificationTimer = new Timer(VerificationTick, null, Timeout.Infinite, Timeout.Infinite);
            _requestTimeoutTimer = new Timer(RequestTimeoutTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Adds a subscriber once; duplicates and calls after Dispose do nothing. The new
        /// subscriber receives the current connection state and, if the session is connected and
        /// holds a snapshot at most SubscriberCacheFreshMs old, that snapshot. Example: a snapshot
        /// taken 2 s ago is handed over directly, while one taken 5 s ago is not, and the cleared
        /// fingerprint makes the next poll publish to every subscriber.
        /// </summary>
        internal void Register(Device_Name_Transport subscriber)
        {
            if (subscriber == null) return;

            bool added = false;
            bool firstSubscriber = false;
            bool connected = false;
            bool cacheFresh = false;
            MyAirSystemData cached = null;

            lock (_sync)
            {
                if (_disposed) return;
                if (!_subscribers.Contains(subscriber)) { _subscribers.Add(subscriber); added = true; }
                if (!added) return;

                firstSubscriber = _subscribers.Count == 1;
                connected = _lastConnected;
                cached = _lastSnapshot;
                if (cached != null && _lastSnapshotUtc != DateTime.MinValue)
                    cacheFresh = (DateTime.UtcNow - _lastSnapshotUtc).TotalMilliseconds <= SubscriberCacheFreshMs;
                // A snapshot too old to hand over is published again by the poll below, changed or not.
                if (!cacheFresh) _lastAirconFingerprint = null;
            }

            // Callbacks run on the thread pool outside the lock, carrying the epoch read here. The
            // connection state is read again inside the subscriber's dispatch, so a snapshot that got
            // there first is not followed by a stale "disconnected".
            long epoch = subscriber.CurrentEpoch;
            ThreadPool.QueueUserWorkItem(delegate
            {
                subscriber.TryDispatch(epoch, delegate
                {
                    bool now;
                    lock (_sync) { now = _lastConnected; }
                    subscriber.OnSiteConnectionChanged(now, epoch);
                });
                // Unlike the connection-state callback, this call is not routed through
                // TryDispatch.
                if (cached != null && connected && cacheFresh)
                    subscriber.OnSiteSnapshot(cached, epoch);
            });
            // Change with a due time of 0 fires a tick at once, and that tick enqueues a poll, so
            // the first subscriber needs no separate EnqueuePoll.
            if (firstSubscriber)
                _backgroundPollTimer.Change(0, BackgroundPollMs);
            else if (!cacheFresh)
                EnqueuePoll();
        }

        /// <summary>
        /// Removes the subscriber and drops its queued commands while keeping the others in order.
        /// When the last subscriber leaves, queued work and both poll timers are stopped, but the
        /// cached snapshot and connection state remain for a later Register.
        /// </summary>
        internal void Unregister(Device_Name_Transport subscriber)
        {
            TCPClient abandoned = null;
            lock (_sync)
            {
                _subscribers.Remove(subscriber);

                // Queue has no remove operation, so it is rebuilt by draining into a temporary
                // queue and refilling.
                Queue<PendingRequest> retained = new Queue<PendingRequest>();
                while (_commandQueue.Count > 0)
                {
                    PendingRequest pending = _commandQueue.Dequeue();
                    if (!ReferenceEquals(pending.Owner, subscriber)) retained.Enqueue(pending);
                }
                while (retained.Count > 0) _commandQueue.Enqueue(retained.Dequeue());

                // The in-flight request is abandoned if this subscriber owns it or no subscriber
                // remains, and the next queued request starts. Its socket is closed outside the lock.
                if (_current != null && (ReferenceEquals(_current.Owner, subscriber) || _subscribers.Count == 0))
                {
                    abandoned = _client;
                    _client = null;
                    _current = null;
                    _busy = false;
                    _pollInFlight = false;
                    _rx.SetLength(0L);
                    _requestTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    // This only schedules a start; StartNextRequest returns at once if no
                    // subscriber remains.
                    QueueNextRequest();
                }

                if (_subscribers.Count == 0)
                {
                    _commandQueue.Clear();
                    _pollRequested = false;
                    _backgroundPollTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _verificationTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            if (abandoned != null)
            {
                // Failures while closing the abandoned socket are recorded against the departing
                // subscriber's device.
                try { abandoned.DisconnectFromServer(); } catch { subscriber.Device.RecordRuntimeError(false); }
                try { abandoned.Dispose(); } catch { subscriber.Device.RecordRuntimeError(false); }
            }
        }

        /// <summary>
        /// Hops to the thread pool so timer ticks and Register return at once instead of waiting on
        /// dispatch.
        /// </summary>
        internal void EnqueuePoll()
        {
            ThreadPool.QueueUserWorkItem(delegate { EnqueuePermittedPoll(); });
        }

        /// <summary>
        /// The poll is attributed to the first subscriber and is flagged only if that subscriber's
        /// TryDispatch runs the delegate. A trigger is dropped when a poll is already waiting or
        /// running, so three ticks during one in-flight poll add nothing.
        /// </summary>
        private void EnqueuePermittedPoll()
        {
            Device_Name_Transport owner;
            bool shouldStart = false;
            lock (_sync)
            {
                if (_disposed || _subscribers.Count == 0) return;
                owner = _subscribers[0];
            }

            owner.TryDispatch(owner.CurrentEpoch, delegate
            {
                lock (_sync)
                {
                    if (_disposed || !_subscribers.Contains(owner) || _pollRequested || _pollInFlight) return;
                    _pollRequested = true;
                    shouldStart = !_busy;
                }
            });
            // shouldStart can only be true if TryDispatch ran the delegate before returning.
            if (shouldStart)
                QueueNextRequest();
        }

        /// <summary>
        /// Null or empty JSON and owners that are not registered are ignored. Commands run in FIFO
        /// order, starting at once when no request is active and otherwise picked up after
        /// FinishCurrentRequest.
        /// </summary>
        internal void EnqueueCommand(string json, Device_Name_Transport owner, long epoch)
        {
            if (string.IsNullOrEmpty(json)) return;
            bool shouldStart = false;
            lock (_sync)
            {
                if (_disposed || _subscribers.Count == 0) return;
                if (!_subscribers.Contains(owner)) return;
                _commandQueue.Enqueue(PendingRequest.CreateCommand(json, owner, epoch));
                shouldStart = !_busy;
            }
            if (shouldStart)
                QueueNextRequest();
        }

        private void BackgroundPollTick(object state) { EnqueuePoll(); }

        /// <summary>
        /// Each tick polls once; steps 1 and 2 rearm the one-shot timer for 1500 ms and 2200 ms,
        /// and step 3 resets. With the 650 ms first delay, polls follow a command near 650, 2150
        /// and 4350 ms, each coalescing with any background poll.
        /// </summary>
        private void VerificationTick(object state)
        {
            int nextDelay = -1;
            lock (_sync)
            {
                if (_disposed) return;
                _verificationStep++;
                if (_verificationStep == 1) nextDelay = 1500;
                else if (_verificationStep == 2) nextDelay = 2200;
                else _verificationStep = 0;
            }
            EnqueuePoll();
            if (nextDelay != -1) _verificationTimer.Change(nextDelay, Timeout.Infinite);
        }

        /// <summary>
        /// Resetting to step 0 and replacing the due time means a new command during a sequence
        /// restarts it instead of running a second one.
        /// </summary>
        private void ScheduleVerificationPolls()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _verificationStep = 0;
                // Give the unit a moment to apply the command before asking for its state.
                _verificationTimer.Change(650, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Callers such as Unregister hold _sync here, so the start itself runs later on a pool
        /// thread.
        /// </summary>
        private void QueueNextRequest() { ThreadPool.QueueUserWorkItem(delegate { StartNextRequest(); }); }

        /// <summary>
        /// Picks the next job under the lock, queued commands first, then a waiting poll that is
        /// created now for the current first subscriber. Setting _busy before releasing the lock
        /// makes concurrent starts return. The socket is created inside the owner's TryDispatch
        /// after rechecking that the request is still current; if the dispatch is refused or the
        /// recheck fails, client stays null and the request finishes as failed.
        /// </summary>
        private void StartNextRequest()
        {
            PendingRequest request = null;
            lock (_sync)
            {
                if (_disposed || _busy || _subscribers.Count == 0) return;
                if (_commandQueue.Count > 0) request = _commandQueue.Dequeue();
                else if (_pollRequested && !_pollInFlight)
                {
                    request = PendingRequest.CreatePoll(_subscribers[0]);
                    _pollRequested = false;
                    _pollInFlight = true;
                }
                else return;
                _busy = true;
                _current = request;
                _rx.SetLength(0L);
            }

            TCPClient client = null;
            try
            {
                if (!request.Owner.TryDispatch(request.Epoch, delegate
                {
                    lock (_sync)
                    {
                        if (_disposed || !ReferenceEquals(request, _current) || !_subscribers.Contains(request.Owner))
                            return;
                        // Published in _client before connecting so the identity check in
                        // ClientConnectCallback can match it.
                        client = new TCPClient(_ipAddress, MyAirPort, ReceiveBufferSize);
                        _client = client;
                        // Armed before connecting so a connect that never calls back still ends
                        // the request.
                        _requestTimeoutTimer.Change(RequestTimeoutMs, Timeout.Infinite);
                        client.ConnectToServerAsync(ClientConnectCallback);
                    }
                }) || client == null)
                {
                    FinishCurrentRequest(false, null, null, request);
                }
            }
            catch (Exception ex) { Log("Connect setup failed: " + ex.Message); FinishCurrentRequest(false, null, client, request); }
        }

        /// <summary>
        /// Reports disconnected and finishes the socket seen here; passing it as the expected
        /// client keeps this from finishing a newer request whose socket has replaced it.
        /// </summary>
        private void RequestTimeoutTick(object state)
        {
            TCPClient localClient;
            lock (_sync) { localClient = _client; }
            if (localClient == null) return;
            Log("HTTP request timed out for " + _ipAddress);
            NotifyConnection(false);
            FinishCurrentRequest(false, null, localClient, null);
        }

        /// <summary>
        /// Ignores callbacks from a socket that is no longer current. A failed connect reports
        /// disconnected and ends the request; otherwise the GET is sent and reading begins inside
        /// the owner's dispatch after a full recheck, and a refused dispatch ends the request as
        /// failed.
        /// </summary>
        private void ClientConnectCallback(TCPClient client)
        {
            PendingRequest localCurrent;
            lock (_sync)
            {
                if (_disposed || _current == null || !ReferenceEquals(client, _client)) return;
                localCurrent = _current;
            }

            try
            {
                if (client.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                {
                    NotifyConnection(false);
                    FinishCurrentRequest(false, null, client, null);
                    return;
                }

                if (!localCurrent.Owner.TryDispatch(localCurrent.Epoch, delegate
                {
                    lock (_sync)
                    {
                        if (_disposed || !ReferenceEquals(client, _client) || !ReferenceEquals(localCurrent, _current) || !_subscribers.Contains(localCurrent.Owner)) return;
                        byte[] request = Encoding.UTF8.GetBytes(BuildHttpRequest(localCurrent.Path));
                        client.SendData(request, request.Length);
                        client.ReceiveDataAsync(DataReceivedCallback);
                    }
                })) FinishCurrentRequest(false, null, client, null);
            }
            catch (Exception ex) { Log("Connect callback error: " + ex.Message); FinishCurrentRequest(false, null, client, null); }
        }

        /// <summary>
        /// Every read is appended to _rx and parsed at once; an incomplete reply rearms the
        /// receive. A read of zero or fewer bytes is taken as the peer closing, which lets a body
        /// without Content-Length or chunking be accepted.
        /// </summary>
        private void DataReceivedCallback(TCPClient client, int numberOfBytesReceived)
        {
            lock (_sync)
            {
                if (_disposed || _current == null || !ReferenceEquals(client, _client)) return;
            }

            try
            {
                if (numberOfBytesReceived > 0)
                {
                    lock (_sync)
                    {
                        // Rechecked because the request may have been finished between the two
                        // locks.
                        if (_disposed || !ReferenceEquals(client, _client)) return;
                        _rx.Write(client.IncomingDataBuffer, 0, numberOfBytesReceived);
                    }
                    string body;
                    if (TryExtractHttpBody(false, out body)) FinishCurrentRequest(true, body, client, null);
                    else client.ReceiveDataAsync(DataReceivedCallback);
                }
                else
                {
                    string body;
                    bool success = TryExtractHttpBody(true, out body);
                    FinishCurrentRequest(success, body, client, null);
                }
            }
            catch (Exception ex) { Log("Receive error: " + ex.Message); FinishCurrentRequest(false, null, client, null); }
        }

        /// <summary>
        /// Works on a copy of _rx taken under the lock. Returns false for incomplete headers, a
        /// non-2xx status or an incomplete body. Framing is tried as chunked first, then
        /// Content-Length, then read-to-close only once the connection has closed. Example:
        /// "HTTP/1.1 404 Not Found" gives status[1] of 404 and returns false, which on close
        /// becomes a failed request.
        /// </summary>
        private bool TryExtractHttpBody(bool connectionClosed, out string body)
        {
            body = null;
            byte[] data;
            lock (_sync) { data = _rx.ToArray(); }
            int headerEnd = FindHeaderEnd(data);
            if (headerEnd < 0) return false;
            string headers = Encoding.ASCII.GetString(data, 0, headerEnd);
            string[] status = headers.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].Split(' ');
            int statusCode;
            if (status.Length < 2 || !int.TryParse(status[1], out statusCode) || statusCode < 200 || statusCode >= 300) return false;
            // Skips the four bytes of the blank line that ends the headers.
            int bodyStart = headerEnd + 4;

            // A plain substring match anywhere in the header block.
            if (headers.IndexOf("Transfer-Encoding: chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                byte[] decoded;
                if (!TryDecodeChunked(data, bodyStart, out decoded)) return false;
                body = Encoding.UTF8.GetString(decoded, 0, decoded.Length);
                return true;
            }

            int length = ParseContentLength(headers);
            if (length >= 0)
            {
                if (data.Length - bodyStart < length) return false;
                body = Encoding.UTF8.GetString(data, bodyStart, length);
                return true;
            }

            if (!connectionClosed) return false;
            body = Encoding.UTF8.GetString(data, bodyStart, Math.Max(0, data.Length - bodyStart));
            return true;
        }

        /// <summary>
        /// Returns the index of the first CRLFCRLF, or -1 when it is absent or data is shorter than
        /// four bytes.
        /// </summary>
        private static int FindHeaderEnd(byte[] data)
        {
            for (int i = 0; i <= data.Length - 4; i++)
            {
                if (data[i] == (byte)'\r' && data[i + 1] == (byte)'\n' && data[i + 2] == (byte)'\r' && data[i + 3] == (byte)'\n') return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns -1 when the header is absent or its trimmed value is not an integer, which
        /// leaves the body to be read until close.
        /// </summary>
        private static int ParseContentLength(string headers)
        {
            int start = headers.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase);
            if (start < 0) return -1;
            start += "Content-Length:".Length;
            int end = headers.IndexOf("\r\n", start, StringComparison.Ordinal);
            if (end < 0) end = headers.Length;
            int length;
            return int.TryParse(headers.Substring(start, end - start).Trim(), out length) ? length : -1;
        }

        /// <summary>
        /// Reads hex size lines, drops ';' extensions, copies each chunk and requires its trailing
        /// CRLF. It succeeds at the zero-size chunk without reading trailers, and running out of
        /// data returns false so more can be read. Example: "5\r\nhello\r\n0\r\n" yields "hello".
        /// </summary>
        private static bool TryDecodeChunked(byte[] data, int startIndex, out byte[] decoded)
        {
            decoded = null;
            int index = startIndex;
            using (MemoryStream result = new MemoryStream())
            {
                while (index < data.Length)
                {
                    int lineEnd = FindCrlf(data, index);
                    if (lineEnd < 0) return false;
                    string sizeText = Encoding.ASCII.GetString(data, index, lineEnd - index).Trim();
                    int extension = sizeText.IndexOf(';');
                    if (extension >= 0) sizeText = sizeText.Substring(0, extension);
                    int chunkSize;
                    if (!int.TryParse(sizeText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out chunkSize)) return false;
                    index = lineEnd + 2;
                    if (chunkSize == 0)
                    {
                        decoded = result.ToArray();
                        return true;
                    }
                    // The extra 2 covers the CRLF after the chunk, so the check below stays within
                    // the array.
                    if (index + chunkSize + 2 > data.Length) return false;
                    result.Write(data, index, chunkSize);
                    index += chunkSize;
                    if (data[index] != (byte)'\r' || data[index + 1] != (byte)'\n') return false;
                    index += 2;
                }
            }
            return false;
        }

        private static int FindCrlf(byte[] data, int start)
        {
            for (int i = start; i <= data.Length - 2; i++) if (data[i] == (byte)'\r' && data[i + 1] == (byte)'\n') return i;
            return -1;
        }

        /// <summary>
        /// Single exit for a request: the expected client or request must still be current, so late
        /// or duplicate callbacks do nothing. Busy state and the timeout are cleared under the lock
        /// and the socket is closed outside it. On success a poll body goes to ProcessSystemData
        /// and a command starts verification polls; on failure an error is recorded for every
        /// subscriber and the link is reported down. After a real finish the next request is
        /// queued.
        /// </summary>
        private void FinishCurrentRequest(bool success, string body, TCPClient expected = null, PendingRequest expectedRequest = null)
        {
            PendingRequest finished;
            TCPClient cleanup;
            lock (_sync)
            {
                if (!_busy || _current == null || (expected != null && !ReferenceEquals(expected, _client)) ||
                    (expectedRequest != null && !ReferenceEquals(expectedRequest, _current)))
                    return;
                finished = _current;
                _current = null;
                cleanup = _client;
                _client = null;
                if (finished != null && finished.IsPoll) _pollInFlight = false;
                _busy = false;
                _rx.SetLength(0L);
                _requestTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            if (cleanup != null)
            {
                try { cleanup.DisconnectFromServer(); } catch { }
                try { cleanup.Dispose(); } catch { }
            }

            if (success && finished != null)
            {
                if (finished.IsPoll)
                    finished.Owner.TryDispatch(finished.Epoch, delegate { ProcessSystemData(body); });
                else
                    finished.Owner.TryDispatch(finished.Epoch, ScheduleVerificationPolls);
            }
            else if (!success) { RecordRuntimeError(); NotifyConnection(false); }

            QueueNextRequest();
        }

        /// <summary>
        /// Empty or unparsable bodies and bodies without Aircons count as failures. A valid
        /// snapshot is cached and marks the link connected, but reaches subscribers only when the
        /// serialised Aircons differ from the last published ones or the link was down. Example:
        /// two polls with identical Aircons but other fields changed publish once.
        /// </summary>
        private void ProcessSystemData(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) { RecordRuntimeError(); NotifyConnection(false); return; }
            try
            {
                MyAirSystemData data = JsonConvert.DeserializeObject<MyAirSystemData>(body);
                if (data == null || data.Aircons == null) { RecordRuntimeError(); NotifyConnection(false); return; }

                // Only the Aircons section is compared, so changes elsewhere in the data never
                // trigger publishing on their own.
                string airconFingerprint = JsonConvert.SerializeObject(data.Aircons, Formatting.None);

                Device_Name_Transport[] localSubscribers = null;
                lock (_sync)
                {
                    _lastSnapshot = data;
                    _lastSnapshotUtc = DateTime.UtcNow;
                    if (!string.Equals(_lastAirconFingerprint, airconFingerprint, StringComparison.Ordinal) || !_lastConnected)
                    {
                        _lastAirconFingerprint = airconFingerprint;
                        localSubscribers = _subscribers.ToArray();
                    }
                }
                NotifyConnection(true);
                if (localSubscribers == null) return;
                for (int i = 0; i < localSubscribers.Length; i++)
                {
                    try
                    {
                        Device_Name_Transport subscriber = localSubscribers[i];
                        // The epoch is read at fan-out time and travels with the callback.
                        long epoch = subscriber.CurrentEpoch;
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            try { subscriber.OnSiteSnapshot(data, epoch); }
                            catch { subscriber.Device.RecordRuntimeError(false); }
                        });
                    }
                    catch (Exception ex) { Log("Subscriber update failed: " + ex.Message); }
                }
            }
            catch (Exception ex) { RecordRuntimeError(); NotifyConnection(false); Log("JSON parse failed: " + ex.Message); }
        }

        /// <summary>
        /// Records one error for each subscriber registered at the time of the call.
        /// </summary>
        private void RecordRuntimeError()
        {
            Device_Name_Transport[] localSubscribers;
            lock (_sync) { localSubscribers = _subscribers.ToArray(); }
            foreach (var subscriber in localSubscribers) subscriber.Device.RecordRuntimeError(false);
        }

        /// <summary>
        /// Does nothing unless the state changes; each subscriber is then notified on its own pool
        /// thread with the epoch read here.
        /// </summary>
        private void NotifyConnection(bool connected)
        {
            Device_Name_Transport[] localSubscribers;
            lock (_sync)
            {
                if (_lastConnected == connected) return;
                _lastConnected = connected;
                localSubscribers = _subscribers.ToArray();
            }
            for (int i = 0; i < localSubscribers.Length; i++)
            {
                try
                {
                    Device_Name_Transport subscriber = localSubscribers[i];
                    long epoch = subscriber.CurrentEpoch;
                    ThreadPool.QueueUserWorkItem(delegate { subscriber.OnSiteConnectionChanged(connected, epoch); });
                }
                catch { }
            }
        }

        /// <summary>
        /// Connection: close gives each request a fresh socket and lets the server's close mark the
        /// end of a body with no length.
        /// </summary>
        private string BuildHttpRequest(string path)
        {
            return "GET " + path + " HTTP/1.1\r\nHost: " + _ipAddress + ":" + MyAirPort + "\r\nUser-Agent: BRARELIO-Crestron-GalteNex/2.2\r\nAccept: application/json\r\nConnection: close\r\n\r\n";
        }

        private static void Log(string message) { CrestronConsole.PrintLine("MyAirSiteHub - " + message); }

        /// <summary>
        /// Repeated calls return at once. The disposed flag is set first so callbacks that check it
        /// return early, then timers stop and the socket is closed outside the lock.
        /// </summary>
        public void Dispose()
        {
            TCPClient cleanup;
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _commandQueue.Clear();
                _subscribers.Clear();
                _lastSnapshot = null;
                _lastAirconFingerprint = null;
                _pollRequested = false;
                cleanup = _client;
                _client = null;
                _busy = false;
            }
            _backgroundPollTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _verificationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _requestTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _backgroundPollTimer.Dispose();
            _verificationTimer.Dispose();
            _requestTimeoutTimer.Dispose();
            _rx.Dispose();
            if (cleanup != null)
            {
                try { cleanup.DisconnectFromServer(); } catch { }
                try { cleanup.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// One queued GET. Polls take their epoch from the owner at creation, while commands carry
        /// the caller's epoch and put their URL-encoded JSON into the query string.
        /// </summary>
        private sealed class PendingRequest
        {
            public Device_Name_Transport Owner { get; private set; }
            public long Epoch { get; private set; }
            public bool IsPoll { get; private set; }
            public string Path { get; private set; }

            public static PendingRequest CreatePoll(Device_Name_Transport owner)
            {
                return new PendingRequest() { Owner = owner, Epoch = owner.CurrentEpoch, IsPoll = true, Path = "/getSystemData" };
            }

            public static PendingRequest CreateCommand(string json, Device_Name_Transport owner, long epoch)
            {
                return new PendingRequest { Owner = owner, Epoch = epoch, IsPoll = false,
                    Path = "/setAircon?json=" + System.Net.WebUtility.UrlEncode(json) };
            }
        }
    }
}
