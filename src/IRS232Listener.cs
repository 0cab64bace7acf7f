/*
 * Receives outgoing text bound for a serial device through ToDevice.
 */
namespace WelmeLin
{
    public interface IRS232Listener
    {
        void ToDevice(string msg);
    }
}
