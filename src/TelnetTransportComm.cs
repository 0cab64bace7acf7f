/*
 * A Telnet client on port 23. Configure, then SetIPAddress, then Connect must be called in that
 * order. Once connected, the connect callback starts receiving, and each receive callback requests
 * the next read. Received bytes are scanned for three-byte Telnet commands. Every DO is refused
 * with WONT, WILL is accepted only for ECHO, and the rest gets DONT. The User and Password prompts
 * are answered from the stored credentials, and any remaining text goes to the listener. Socket
 * status changes are reported as connected or not.
 */
using System;

using CCI_Library;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace WelmeLin
{
    public class TelnetTransportComm : ITCPTransport
    {
        private const int BUFFERSIZE = 1024;       // pointless right now, but an
                                                   //   arbitrary value
        public const byte TELNET_IAC = 255;	// Telnet escape marker
        public const byte TELNET_WILL = 251;
        public const byte TELNET_WONT = 252;
        public const byte TELNET_DO = 253;
        public const byte TELNET_DONT = 254;
        public const byte TELNET_ECHO = 1;

        private string ip;
        private string username;
        private string password;
        private ITCPTransportListener listener;
        private ByteBuffer buffer;
        TCPClient client;


        public TelnetTransportComm()
        {
            this.ip = string.Empty;
            this.username = string.Empty;
            this.password = string.Empty;
            this.listener = null;
            buffer = new ByteBuffer();
            client = null;
        }

        /// <summary>
        /// A listener that isn't an ITCPTransportListener is ignored entirely, and the credentials
        /// then stay empty.
        /// </summary>
        public void Configure(ITransportListener listener, string user, string pass)
        {
            if (listener is ITCPTransportListener)
            {
                this.listener = (ITCPTransportListener)listener;
                this.username = user;
                this.password = pass;
            }
        }

        public void SetIPAddress(string ip)
        {
            this.ip = ip;
        }

        public void Connect()
        {
            try
            {
                // Failures while creating the client or starting the connect are reported through
                // OnError, not thrown.
                client = new TCPClient(ip, 23, BUFFERSIZE);
                client.SocketStatusChange += new TCPClientSocketStatusChangeEventHandler(myClient_SocketStatusChange);
                client.ConnectToServerAsync(myClient_TCPClientConnectCallback);
            }
            catch (Exception ex)
            {
                OnError(ex.Message);
            }
        }

        public bool IsConnected()
        {
            if (client != null)
                return client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;

            return false;
        }

        /// <summary>
        /// Receiving starts only here, once the connection attempt completes.
        /// </summary>
        void myClient_TCPClientConnectCallback(TCPClient myTCPClient)
        {
            if (client != null)
                client.ReceiveDataAsync(myClient_TCPClientReceiveCallback);
        }

        void myClient_TCPClientReceiveCallback(TCPClient myTCPClient, int numberOfBytesReceived)
        {
            // A zero-byte read returns before the try block, so no further receive is requested
            // after it.
            if (numberOfBytesReceived == 0)
                return;

            try
            {
                buffer.Append(myTCPClient.IncomingDataBuffer, numberOfBytesReceived);

                // check for Telnet negotiations
                int idx = -1;
                while ((idx = buffer.IndexOf(TELNET_IAC)) >= 0)
                {
                    // With fewer than three bytes from the escape on, the command is not complete: the
                    // buffer is kept until the next read brings the rest.
                    if (buffer.Length() - idx < 3)
                        return;

                    // The reply copies the command and changes only its middle byte. For example,
                    // 255 253 x becomes 255 252 x (IAC WONT x), and 255 251 1 becomes 255 253 1.
                    ByteBuffer temp = buffer.SubByteBuffer(idx, idx + 3);

                    if (temp.ByteAt(1) == TELNET_DO)
                    {
                        temp.SetByteAt(1, TELNET_WONT);
                        byte[] data = temp.ToArray();
                        myTCPClient.SendData(data, data.Length);
                    }
                    else if (temp.ByteAt(1) == TELNET_WILL)
                    {
                        if (temp.ByteAt(2) == TELNET_ECHO)
                            temp.SetByteAt(1, TELNET_DO);
                        else
                            temp.SetByteAt(1, TELNET_DONT);
                        byte[] data = temp.ToArray();
                        myTCPClient.SendData(data, data.Length);
                    }

                    // Deleting from 0 drops any text that came before the command, as well as the
                    // command itself.
                    buffer.Delete(0, idx + 3);
                }
                // An early return in the loop still passes through the finally block, so the next
                // read is requested.
                buffer.DeleteAll(0);

                // After answering a prompt, everything received with it is discarded.
                if (buffer.Contains("User:"))
                {
                    byte[] userdata = StringUtil.toByteArray(username + "\r");
                    myTCPClient.SendData(userdata, userdata.Length);
                    buffer.Clear();
                }
                else if (buffer.Contains("Password:"))
                {
                    byte[] passdata = StringUtil.toByteArray(password + "\r");
                    myTCPClient.SendData(passdata, passdata.Length);
                    buffer.Clear();
                }
                else if (buffer.Length() > 0)
                {
                    // The listener gets the received text, negotiation and NUL bytes removed.
                    OnDataReceived(StringUtil.toString(buffer.ToArray()), buffer.Length());
                    buffer.Clear();
                }
            }
            catch (Exception ex)
            {
                OnError(ex.Message);
            }
            finally
            {
                // Start receiving data again, unless Disconnect or Dispose has let the client go
                if (client != null)
                    client.ReceiveDataAsync(myClient_TCPClientReceiveCallback);
            }
        }

        /// <summary>
        /// Every status other than connected, including connecting states, is reported as
        /// disconnected.
        /// </summary>
        void myClient_SocketStatusChange(TCPClient myTCPClient, SocketStatus clientSocketStatus)
        {
            switch (clientSocketStatus)
            {
                case SocketStatus.SOCKET_STATUS_CONNECTED:
                    {
                        OnConnectionChange(true);
                        break;
                    }
                default:
                    {
                        OnConnectionChange(false);
                        break;
                    }
            }
        }

        public void Disconnect()
        {
            if (client != null)
                client.DisconnectFromServer();
            // Dispose sets client to null, and this stops the receive callback from starting
            // another read.
            Dispose();
        }

        public void SendMessage(string msg)
        {
            SendMessage(msg, msg.Length);
        }

        public void SendMessage(string msg, int length)
        {
            // Connect must already have created client; before that, or after Disconnect, client
            // is null.
            byte[] txbuffer = StringUtil.toByteArray(msg + "\r");	// modify to add "\r"
            client.SendData(txbuffer, txbuffer.Length);
        }

        private void OnError(string msg)
        {
            if (listener != null)
                listener.ErrorChange(msg);
        }

        private void OnDataReceived(string data, int length)
        {
            if (listener != null)
                listener.DataReceived(data, length);
        }

        private void OnConnectionChange(bool state)
        {
            if (listener != null)
                listener.ConnectStatusChange(state);
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }
    }
}
