// Stand-in for the Crestron host SDK (Crestron.SimplSharp.CrestronSockets): real TCP sockets whose
// callbacks report what the socket did (a refused connect is not connected, a peer close is 0 bytes).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// Puts the SDK's client and server socket calls on top of .NET sockets. Connect, accept and
    /// receive start tasks whose continuations set the status and then invoke the caller's
    /// callback, while the call itself returns a pending code. The server keeps its clients and
    /// their receive buffers in numbered slots under one lock. Stop sets a flag that makes later
    /// accepts fail and closes any socket accepted after it.
    /// </summary>
    public enum SocketErrorCodes
    {
        SOCKET_OK = 0,
        SOCKET_OPERATION_PENDING = 1,
        SOCKET_NOT_CONNECTED = 2,
        SOCKET_CONNECTION_IN_PROGRESS = 3,
        SOCKET_MAX_CONNECTIONS_REACHED = 4,
        SOCKET_INVALID_CLIENT_INDEX = 5,
        SOCKET_ADDRESS_NOT_SPECIFIED = 6,
        SOCKET_NO_HOSTNAME_RESOLVE = 7,
        SOCKET_CONNECTION_FAILED = 8
    }

    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT = 0,
        SOCKET_STATUS_WAITING = 1,
        SOCKET_STATUS_CONNECTED = 2,
        SOCKET_STATUS_CONNECT_FAILED = 3,
        SOCKET_STATUS_BROKEN_REMOTELY = 4,
        SOCKET_STATUS_BROKEN_LOCALLY = 5,
        SOCKET_STATUS_SOCKET_NOT_EXIST = 6
    }

    [Flags]
    public enum ServerState
    {
        SERVER_NOT_LISTENING = 0,
        SERVER_LISTENING = 1,
        SERVER_CONNECTED = 2
    }

    public delegate void TCPClientConnectCallback(TCPClient client);
    public delegate void TCPClientReceiveCallback(TCPClient client, int numberOfBytesReceived);
    public delegate void TCPServerClientConnectCallback(TCPServer server, uint clientIndex);
    public delegate void TCPServerReceiveDataEventHandler(TCPServer server, uint clientIndex, int numberOfBytesReceived);

    public sealed class TCPClient : IDisposable
    {
        private readonly string _address;
        private readonly int _port;
        private Socket _socket;

        public TCPClient(string addressToConnectTo, int portNumber, int bufferSize)
        {
            _address = addressToConnectTo;
            _port = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public byte[] IncomingDataBuffer { get; private set; }
        public SocketStatus ClientStatus { get; private set; }

        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _socket = socket;
            ClientStatus = SocketStatus.SOCKET_STATUS_WAITING;
            socket.ConnectAsync(_address, _port).ContinueWith(t =>
            {
                ClientStatus = t.IsCompletedSuccessfully ? SocketStatus.SOCKET_STATUS_CONNECTED : SocketStatus.SOCKET_STATUS_CONNECT_FAILED;
                callback(this);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes SendData(byte[] data, int count)
        {
            try { _socket.Send(data, 0, count, SocketFlags.None); return SocketErrorCodes.SOCKET_OK; }
            catch (Exception) { ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_LOCALLY; return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
        }

        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            Socket socket = _socket;
            if (socket == null || ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED) return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            socket.ReceiveAsync(new ArraySegment<byte>(IncomingDataBuffer), SocketFlags.None).ContinueWith(t =>
            {
                int count = t.IsCompletedSuccessfully ? t.Result : 0;
                if (count == 0) ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY;
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            Socket socket = _socket;
            if (socket == null) return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try { socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            socket.Close();
            ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            return SocketErrorCodes.SOCKET_OK;
        }

        public void Dispose()
        {
            Socket socket = _socket;
            _socket = null;
            if (socket != null) socket.Dispose();
        }
    }

    public sealed class TCPServer
    {
        private readonly object _sync = new object();
        private readonly IPAddress _address;
        private readonly int _port;
        private readonly int _bufferSize;
        private readonly int _maxClients;
        private readonly Dictionary<uint, Socket> _clients = new Dictionary<uint, Socket>();
        private readonly Dictionary<uint, byte[]> _buffers = new Dictionary<uint, byte[]>();
        private TcpListener _listener;
        private bool _accepting;
        private bool _stopped;

        /// <summary>
        /// The adapter argument is ignored in this stub, which listens only on the given address;
        /// the SDK binds the server to the chosen adapter.
        /// </summary>
        public TCPServer(string addressToAcceptConnectionFrom, int portNumber, int bufferSize,
            EthernetAdapterType ethernetAdapterToBindTo, int numberOfConnections)
        {
            _address = IPAddress.Parse(addressToAcceptConnectionFrom);
            _port = portNumber;
            _bufferSize = bufferSize;
            _maxClients = numberOfConnections;
        }

        public ServerState State
        {
            get
            {
                lock (_sync)
                    return (_listener != null ? ServerState.SERVER_LISTENING : ServerState.SERVER_NOT_LISTENING)
                        | (_clients.Count > 0 ? ServerState.SERVER_CONNECTED : ServerState.SERVER_NOT_LISTENING);
            }
        }

        public int NumberOfClientsConnected { get { lock (_sync) return _clients.Count; } }

        /// <summary>Arms one accept; a second call while one is armed answers pending.</summary>
        public SocketErrorCodes WaitForConnectionAsync(TCPServerClientConnectCallback callback)
        {
            TcpListener listener;
            lock (_sync)
            {
                if (_stopped) return SocketErrorCodes.SOCKET_NOT_CONNECTED;
                if (_listener == null)
                {
                    TcpListener created = new TcpListener(_address, _port);
                    created.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    try { created.Start(); }
                    catch (SocketException) { return SocketErrorCodes.SOCKET_CONNECTION_FAILED; }
                    _listener = created;
                }
                if (_accepting) return SocketErrorCodes.SOCKET_OPERATION_PENDING;
                if (_clients.Count >= _maxClients) return SocketErrorCodes.SOCKET_MAX_CONNECTIONS_REACHED;
                _accepting = true;
                listener = _listener;
            }
            listener.AcceptSocketAsync().ContinueWith(t =>
            {
                uint index = 0;
                lock (_sync)
                {
                    _accepting = false;
                    if (!t.IsCompletedSuccessfully) return;
                    if (_stopped) { t.Result.Dispose(); return; }
                    for (uint i = 1; i <= _maxClients; i++) if (!_clients.ContainsKey(i)) { index = i; break; }
                    _clients[index] = t.Result;
                    _buffers[index] = new byte[_bufferSize];
                }
                callback(this, index);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes ReceiveDataAsync(uint clientIndex, TCPServerReceiveDataEventHandler callback)
        {
            Socket socket;
            byte[] buffer;
            lock (_sync)
            {
                if (!_clients.TryGetValue(clientIndex, out socket)) return SocketErrorCodes.SOCKET_NOT_CONNECTED;
                buffer = _buffers[clientIndex];
            }
            socket.ReceiveAsync(new ArraySegment<byte>(buffer), SocketFlags.None).ContinueWith(t =>
                callback(this, clientIndex, t.IsCompletedSuccessfully ? t.Result : 0));
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public byte[] GetIncomingDataBufferForSpecificClient(uint clientIndex)
        {
            lock (_sync)
            {
                byte[] buffer;
                return _buffers.TryGetValue(clientIndex, out buffer) ? buffer : null;
            }
        }

        public SocketErrorCodes SendData(uint clientIndex, byte[] data, int offset, int count, int timeoutMs)
        {
            Socket socket;
            lock (_sync)
                if (!_clients.TryGetValue(clientIndex, out socket)) return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try
            {
                socket.SendTimeout = timeoutMs;
                socket.Send(data, offset, count, SocketFlags.None);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
        }

        public SocketErrorCodes Disconnect(uint clientIndex)
        {
            Socket socket;
            lock (_sync)
            {
                if (!_clients.TryGetValue(clientIndex, out socket)) return SocketErrorCodes.SOCKET_INVALID_CLIENT_INDEX;
                _clients.Remove(clientIndex);
                _buffers.Remove(clientIndex);
            }
            try { socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            socket.Close();
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisconnectAll()
        {
            uint[] indexes;
            lock (_sync) indexes = new List<uint>(_clients.Keys).ToArray();
            foreach (uint index in indexes) Disconnect(index);
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes Stop()
        {
            TcpListener listener;
            lock (_sync)
            {
                _stopped = true;
                listener = _listener;
                _listener = null;
            }
            if (listener != null) listener.Stop();
            return SocketErrorCodes.SOCKET_OK;
        }
    }
}
