/*
 * Tests the priority send queue against a fake owner that counts each callback, with response and
 * heartbeat times shortened where a test needs them to fire. They show that nothing is sent before
 * Start, that only one message is outstanding until a good response or a timeout, and that the
 * command queue goes ahead of the poll queue. They also count heartbeats up to a strikeout and
 * check that Stop empties the queue and cancels the timers started before it.
 */
using System.Collections.Generic;
using System.Threading;
using CCI_Library;
using Xunit;

// ComponentUtil is static and the telnet port is fixed, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelmeLin.Tests
{
    public class PriorityCommUtilTests
    {
        /// <summary>
        /// Records what the queue asks of its owner, with short times.
        /// </summary>
        class Owner : ICommUtil
        {
            public List<object> sent = new List<object>();
            public int failed, strikeouts, reconnects, heartbeats;
            /// <summary>
            /// 10 s defaults keep these timers from firing during a test unless it shortens them.
            /// </summary>
            public int responseTime = 10000;
            public int heartbeatTime = 10000;

            public void FailedResponse() { failed++; }
            public int GetHeartbeatTime() { return heartbeatTime; }
            public void GetInitialized() { }
            public int GetResponseTime() { return responseTime; }
            public bool IsInitialized() { return true; }
            public void Reconnect() { reconnects++; }
            public void SendHeartbeat() { heartbeats++; }
            /// <summary>
            /// Locked because a timeout sends the next message from a timer, not from the test's
            /// thread.
            /// </summary>
            public void SendMessage(object msg) { lock (sent) sent.Add(msg); }
            public void Strikeout() { strikeouts++; }
            public void sendTrace(string msg) { }
        }

        [Fact]
        public void PriorityOrderWithOneOutstandingAtATime()
        {
            Owner owner = new Owner();
            PriorityCommUtil<string> comm = new PriorityCommUtil<string>(owner);
            // Queued before Start: nothing goes out and IsReady stays false.
            comm.Enqueue("poll1", DradeTraSIFI.POLL_QUEUE);
            comm.Enqueue("poll2", DradeTraSIFI.POLL_QUEUE);
            comm.Enqueue("move1", DradeTraSIFI.CMD_QUEUE);
            Assert.Empty(owner.sent);
            Assert.False(comm.IsReady());

            comm.Start();
            // Start sends the highest-priority message, move1 from CMD_QUEUE, ahead of the earlier
            // polls.
            Assert.Equal(new object[] { "move1" }, owner.sent);
            Assert.False(comm.IsReady());
            // move2 waits while move1 is outstanding, though it is a command too.
            comm.Enqueue("move2", DradeTraSIFI.CMD_QUEUE);
            Assert.Single(owner.sent);

            // Each good response releases one next message: commands first, then polls in the
            // order queued.
            comm.GoodResponse();
            comm.GoodResponse();
            comm.GoodResponse();
            Assert.Equal(new object[] { "move1", "move2", "poll1", "poll2" }, owner.sent);
            comm.GoodResponse();
            // Ready only once the last outstanding message is answered and the queues are empty.
            Assert.True(comm.IsReady());
            comm.Stop();
        }

        [Fact]
        public void TimeoutGivesFailedResponseAndSendsTheNext()
        {
            Owner owner = new Owner { responseTime = 100 };
            PriorityCommUtil<string> comm = new PriorityCommUtil<string>(owner);
            comm.Start();
            comm.Enqueue("a", 0);
            comm.Enqueue("b", 0);
            // With no response in 100 ms, "a" counts one failed response and "b" goes out.
            Assert.True(SpinWait.SpinUntil(() => owner.sent.Count == 2, 2000));
            Assert.Equal(1, owner.failed);
            // Answering "b" stops its timer: no second failure within 300 ms.
            comm.GoodResponse();
            Thread.Sleep(300);
            Assert.Equal(1, owner.failed);
            comm.Stop();
        }

        [Fact]
        public void ThreeMissedHeartbeatsGiveStrikeout()
        {
            Owner owner = new Owner { heartbeatTime = 100 };
            PriorityCommUtil<string> comm = new PriorityCommUtil<string>(owner);
            comm.Start();
            // At 100 ms per tick, two ticks send a heartbeat and the third, still unanswered,
            // strikes out.
            Assert.True(SpinWait.SpinUntil(() => owner.strikeouts == 1, 2000));
            Assert.Equal(2, owner.heartbeats);

            // A heartbeat received between ticks starts the count again: three ticks go by with no
            // strikeout. The ticks are counted, not timed, as a busy machine may run them late.
            owner.heartbeatTime = 200;
            int heartbeats = owner.heartbeats;
            // Up to 100 rounds of 50 ms, leaving once three heartbeats have gone out at 200 ms
            // each.
            for (int i = 0; i < 100 && owner.heartbeats < heartbeats + 3; i++)
            {
                comm.ReceivedHeartbeat();
                Thread.Sleep(50);
            }
            Assert.Equal(1, owner.strikeouts);
            Assert.True(owner.heartbeats >= heartbeats + 3);
            comm.Stop();
        }

        [Fact]
        public void StopDropsEverythingAndCancelsReconnection()
        {
            Owner owner = new Owner { responseTime = 100, heartbeatTime = 100 };
            PriorityCommUtil<string> comm = new PriorityCommUtil<string>(owner);
            comm.Start();
            comm.Enqueue("a", 0);
            comm.Enqueue("b", 0);
            // Started just before Stop, which cancels it along with the response and heartbeat
            // timers, so nothing fires within 500 ms.
            comm.StartReconnectionTimer();
            comm.Stop();
            Thread.Sleep(500);
            Assert.Equal(0, owner.failed + owner.strikeouts + owner.reconnects + owner.heartbeats);

            // Only "a", sent before Stop, is in the list: "b" was dropped, and after the restart
            // "c" goes out at once, as nothing is outstanding.
            comm.Start();
            Assert.Single(owner.sent);
            comm.Enqueue("c", 0);
            Assert.Equal(new object[] { "a", "c" }, owner.sent);
            comm.Stop();

            // A timer started after Stop still runs and calls Reconnect.
            comm.StartReconnectionTimer();
            Assert.True(SpinWait.SpinUntil(() => owner.reconnects == 1, 2000));
        }
    }
}
