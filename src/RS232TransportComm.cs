/*
 * Adapts a serial link driven from SIMPL to the transport interface. Outgoing text goes straight
 * to the listener's ToDevice. Incoming text collects in a buffer under a mutex, where login
 * prompts are answered with the configured username or password and completed lines are forwarded
 * to the listener set by Configure.
 */
using CCI_Library;
using System;
using System.Linq;
using Crestron.SimplSharp;

namespace WelmeLin
{
	public class RS232TransportComm : IRS232Transport
	{
        IRS232Listener rs232Listener;
        ITransportListener transportListener;
        string username;
        string password;
        CMutex @lock;
        string buffer;

		public RS232TransportComm(IRS232Listener listener)
		{
            rs232Listener = listener;
            transportListener = null;
            username = String.Empty;
            password = String.Empty;
            @lock = new CMutex();
            buffer = String.Empty;
		}

        public void Configure(ITransportListener listener, string user, string pass)
        {
            transportListener = listener;
            username = user;
            password = pass;
        }

        public void SendMessage(string msg)
        {
            SendMessage(msg, msg.Length);
        }

        public void SendMessage(string msg, int length)
        {
            // The length argument is not used, and the text is sent as given.
            if(rs232Listener != null) rs232Listener.ToDevice(msg);
        }

        public void FromDevice(string msg)
        {
            try
            {
                @lock.WaitForMutex();

                buffer += msg;
                // Prompts are checked before line ends. A prompt match discards everything
                // buffered, including any partial line.
                if (buffer.Contains("Username:"))
                {
                    if (rs232Listener != null) rs232Listener.ToDevice(username + "\r");
                    buffer = String.Empty;
                }
                else if (buffer.Contains("Password:"))
                {
                    if (rs232Listener != null) rs232Listener.ToDevice(password + "\r");
                    buffer = String.Empty;
                }
                else if (buffer.Contains("\r\n"))
                {

                    // Lines are passed on ending in a lone CR. DataReceived strips CR before
                    // parsing JSON, so both link types reach the parser in the same form. Text after
                    // the last CRLF is the start of the next line and stays in the buffer.
                    int end = buffer.LastIndexOf("\r\n") + 2;
                    // For a buffer holding {a}\r\n{b, end is 5, so {a}\r is forwarded and {b waits
                    // for more text.
                    byte[] data = StringUtil.toByteArray(buffer.Substring(0, end).Replace("\r\n", "\r"));
                    buffer = buffer.Substring(end);
                    // Before Configure there is no listener, and completed lines leave the buffer
                    // without being delivered.
                    if (transportListener != null) transportListener.DataReceived(StringUtil.toString(data), data.Length);
                }
            }
            catch { }
            finally
            {
                @lock.ReleaseMutex();
            }
        }

        public void Dispose()
        {
        }
	}
}
