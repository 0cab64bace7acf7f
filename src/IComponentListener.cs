/*
 * Components expose an ID, accept queued requests with optional priority, and take debug text.
 */
namespace WelmeLin
{
    public interface IComponentListener
    {
        ushort listenerID{get;}
        void Enqueue(Request request);
        void Enqueue(Request request, ushort priority);
        void Debug(string msg);
    }
}
