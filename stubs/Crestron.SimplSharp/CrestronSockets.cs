// Stand-in for the SIMPL# framework's TCP client (see CrestronSimplSharp.cs), over a real
// System.Net.Sockets connection.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_BROKEN_REMOTELY,
        SOCKET_STATUS_BROKEN_LOCALLY
    }

    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient myTCPClient, SocketStatus clientSocketStatus);
    public delegate void TCPClientConnectCallback(TCPClient myTCPClient);
    public delegate void TCPClientReceiveCallback(TCPClient myTCPClient, int numberOfBytesReceived);

    /// <summary>
    /// Callbacks run on pool threads. IncomingDataBuffer is one array reused for every read, so
    /// the bytes past a read's count are left from earlier reads.
    /// </summary>
    public class TCPClient
    {
        private string address;
        private int port;
        private Socket socket;
        private CMutex @lock;

        public TCPClient(string address, int port, int bufferSize)
        {
            this.address = address;
            this.port = port;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            @lock = new CMutex();
            IncomingDataBuffer = new byte[bufferSize];
            ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        }

        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;

        public byte[] IncomingDataBuffer { get; private set; }

        public SocketStatus ClientStatus { get; private set; }

        public void ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            Task.Run(() =>
            {
                try
                {
                    socket.Connect(address, port);
                    SetStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
                }
                catch (Exception)
                {
                    SetStatus(SocketStatus.SOCKET_STATUS_CONNECT_FAILED);
                }
                callback(this);
            });
        }

        /// <summary>
        /// One read in the background. 0 bytes means the peer closed (or the read failed): the
        /// callback gets 0, then the status turns not-connected.
        /// </summary>
        public void ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            Task.Run(() =>
            {
                int count = 0;
                try
                {
                    count = socket.Receive(IncomingDataBuffer);
                }
                catch (Exception)
                {
                }
                callback(this, count);
                if (count == 0)
                    Closed(SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY);
            });
        }

        public void SendData(byte[] data, int length)
        {
            socket.Send(data, length, SocketFlags.None);
        }

        public void DisconnectFromServer()
        {
            Closed(SocketStatus.SOCKET_STATUS_BROKEN_LOCALLY);
        }

        public void Dispose()
        {
            socket.Close();
        }

        /// <summary>
        /// Only a connected client closes and reports it, so a link is reported lost once.
        /// </summary>
        private void Closed(SocketStatus status)
        {
            try
            {
                @lock.WaitForMutex();
                if (ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                    return;
                ClientStatus = status;
            }
            finally
            {
                @lock.ReleaseMutex();
            }
            socket.Close();
            if (SocketStatusChange != null)
                SocketStatusChange(this, status);
        }

        private void SetStatus(SocketStatus status)
        {
            ClientStatus = status;
            if (SocketStatusChange != null)
                SocketStatusChange(this, status);
        }
    }
}
