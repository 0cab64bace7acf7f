using System.Collections.Generic;
using Crestron.SimplSharp;

namespace CCI_Library
{
    /// <summary>
    /// Send queue of a link. A lower priority number goes first, first in first out within a
    /// priority. One item is outstanding at a time: it is answered (GoodResponse) or its response
    /// timer runs out (owner.FailedResponse) before the next goes out. A heartbeat timer keeps
    /// the link alive and strikes out after three missed heartbeats in a row. The owner is never
    /// called while the lock is held.
    /// </summary>
    public class PriorityCommUtil<T>
    {
        private const int STRIKEOUT_COUNT = 3;

        private ICommUtil owner;
        private SortedDictionary<int, Queue<T>> queues;
        private bool started;
        private bool outstanding;
        private int sentCount;
        private int missedHeartbeats;
        private CTimer responseTimer;
        private CTimer heartbeatTimer;
        private CTimer reconnectionTimer;
        private CMutex @lock;

        public PriorityCommUtil(ICommUtil owner)
        {
            this.owner = owner;
            queues = new SortedDictionary<int, Queue<T>>();
            started = false;
            outstanding = false;
            sentCount = 0;
            missedHeartbeats = 0;
            responseTimer = null;
            heartbeatTimer = null;
            reconnectionTimer = null;
            @lock = new CMutex();
        }

        /// <summary>
        /// Items are kept while stopped, and go out once started.
        /// </summary>
        public void Enqueue(T item, int priority)
        {
            try
            {
                @lock.WaitForMutex();
                if (!queues.ContainsKey(priority))
                    queues.Add(priority, new Queue<T>());
                queues[priority].Enqueue(item);
            }
            finally
            {
                @lock.ReleaseMutex();
            }
            SendNext();
        }

        public void Start()
        {
            int heartbeatTime = owner.GetHeartbeatTime();
            try
            {
                @lock.WaitForMutex();
                if (started)
                    return;
                started = true;
                missedHeartbeats = 0;
                heartbeatTimer = new CTimer(HeartbeatTimerEvent, heartbeatTime);
            }
            finally
            {
                @lock.ReleaseMutex();
            }
            SendNext();
        }

        /// <summary>
        /// Drops the queued and the outstanding items and stops every timer.
        /// </summary>
        public void Stop()
        {
            try
            {
                @lock.WaitForMutex();
                started = false;
                outstanding = false;
                queues.Clear();
                DisposeTimer(ref responseTimer);
                DisposeTimer(ref heartbeatTimer);
                DisposeTimer(ref reconnectionTimer);
            }
            finally
            {
                @lock.ReleaseMutex();
            }
        }

        public bool IsReady()
        {
            try
            {
                @lock.WaitForMutex();
                return started && !outstanding;
            }
            finally
            {
                @lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// The outstanding item is answered: the next one goes out at once, on this thread.
        /// </summary>
        public void GoodResponse()
        {
            try
            {
                @lock.WaitForMutex();
                outstanding = false;
                DisposeTimer(ref responseTimer);
            }
            finally
            {
                @lock.ReleaseMutex();
            }
            SendNext();
        }

        public void ReceivedHeartbeat()
        {
            try
            {
                @lock.WaitForMutex();
                missedHeartbeats = 0;
            }
            finally
            {
                @lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// One-shot: owner.Reconnect after the response time.
        /// </summary>
        public void StartReconnectionTimer()
        {
            int responseTime = owner.GetResponseTime();
            try
            {
                @lock.WaitForMutex();
                DisposeTimer(ref reconnectionTimer);
                reconnectionTimer = new CTimer(ReconnectionTimerEvent, responseTime);
            }
            finally
            {
                @lock.ReleaseMutex();
            }
        }

        public void StopReconnectionTimer()
        {
            try
            {
                @lock.WaitForMutex();
                DisposeTimer(ref reconnectionTimer);
            }
            finally
            {
                @lock.ReleaseMutex();
            }
        }

        private void SendNext()
        {
            int responseTime = owner.GetResponseTime();
            T item = default(T);
            try
            {
                @lock.WaitForMutex();
                if (!started || outstanding)
                    return;
                Queue<T> queue = null;
                foreach (Queue<T> q in queues.Values)
                    if (q.Count > 0)
                    {
                        queue = q;
                        break;
                    }
                if (queue == null)
                    return;
                item = queue.Dequeue();
                outstanding = true;
                // The timer knows its item by number, so a timer that fires after its item was
                // answered does nothing.
                int number = ++sentCount;
                responseTimer = new CTimer(x => ResponseTimerEvent(number), responseTime);
            }
            finally
            {
                @lock.ReleaseMutex();
            }
            owner.SendMessage(item);
        }

        private void ResponseTimerEvent(int number)
        {
            try
            {
                @lock.WaitForMutex();
                if (!outstanding || number != sentCount)
                    return;
                outstanding = false;
                responseTimer = null;
            }
            finally
            {
                @lock.ReleaseMutex();
            }
            owner.sendTrace("Response timeout");
            owner.FailedResponse();
            SendNext();
        }

        /// <summary>
        /// Each tick counts one missed heartbeat; ReceivedHeartbeat sets the count back to 0.
        /// </summary>
        private void HeartbeatTimerEvent(object userSpecific)
        {
            int heartbeatTime = owner.GetHeartbeatTime();
            bool strikeout;
            try
            {
                @lock.WaitForMutex();
                if (!started)
                    return;
                missedHeartbeats++;
                strikeout = missedHeartbeats >= STRIKEOUT_COUNT;
                if (strikeout)
                    missedHeartbeats = 0;
                heartbeatTimer = new CTimer(HeartbeatTimerEvent, heartbeatTime);
            }
            finally
            {
                @lock.ReleaseMutex();
            }

            if (strikeout)
            {
                owner.sendTrace("Strikeout");
                owner.Strikeout();
            }
            else
            {
                if (!owner.IsInitialized())
                    owner.GetInitialized();
                owner.SendHeartbeat();
            }
        }

        private void ReconnectionTimerEvent(object userSpecific)
        {
            StopReconnectionTimer();
            owner.Reconnect();
        }

        private void DisposeTimer(ref CTimer timer)
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}
