/*
 * Transport listener that also receives connection state changes and error text.
 */
namespace WelmeLin
{
    public interface ITCPTransportListener : ITransportListener
    {
        void ConnectStatusChange(bool state);
        void ErrorChange(string error);
    }
}
