/*
 * Disposable transport contract that is configured with a listener, user and password, and sends
 * messages with an optional explicit length.
 */
using System;

namespace WelmeLin
{
    public interface ITransport : IDisposable
    {
        void Configure(ITransportListener listener, string user, string pass);
        void SendMessage(string msg);
        void SendMessage(string msg, int length);
    }
}
