/*
 * Callback that receives incoming message text together with a length value.
 */
namespace WelmeLin
{
    public interface ITransportListener
    {
        void DataReceived(string msg, int length);
    }
}
