// Stand-in for the SIMPL# framework of the control processor that hosts this library. The real
// framework can't be had here; this holds only the members the library calls, done on .NET.
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// Text handed to the program's string signals.
    /// </summary>
    public class SimplSharpString
    {
        private string text;

        public SimplSharpString(string text)
        {
            this.text = text;
        }

        public static implicit operator SimplSharpString(string text)
        {
            return new SimplSharpString(text);
        }

        public override string ToString()
        {
            return text;
        }
    }

    /// <summary>
    /// Re-entrant for the thread that holds it, as a Mutex is.
    /// </summary>
    public class CMutex
    {
        private object owner = new object();

        public void WaitForMutex()
        {
            Monitor.Enter(owner);
        }

        public void ReleaseMutex()
        {
            Monitor.Exit(owner);
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>
    /// One-shot: calls back once after dueTime ms on a pool thread. Dispose cancels it.
    /// </summary>
    public class CTimer
    {
        private Timer timer;

        public CTimer(CTimerCallbackFunction callback, long dueTime)
        {
            timer = new Timer(x => callback(null), null, dueTime, Timeout.Infinite);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
