/*
 * Transport variant that also accepts text arriving from the device through FromDevice.
 */
namespace WelmeLin
{
    public interface IRS232Transport : ITransport
    {
        void FromDevice(string msg);
    }
}
