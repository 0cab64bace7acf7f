namespace CCI_Library
{
    /// <summary>
    /// The owner that a PriorityCommUtil drives: it sends the items, times them out and keeps the
    /// link alive.
    /// </summary>
    public interface ICommUtil
    {
        void FailedResponse();
        int GetHeartbeatTime();
        void GetInitialized();
        int GetResponseTime();
        bool IsInitialized();
        void Reconnect();
        void SendHeartbeat();
        void SendMessage(object msg);
        void Strikeout();
        void sendTrace(string msg);
    }
}
