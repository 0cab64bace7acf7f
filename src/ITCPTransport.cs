/*
 * Transport variant that adds IP address setup, connect, disconnect and a connection status query.
 */
namespace WelmeLin
{
    public interface ITCPTransport : ITransport
    {
        void SetIPAddress(string ip);
        void Connect();
        void Disconnect();
        bool IsConnected();
    }
}
