using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using SdnDevice;
using WelmeLin.Components;
using Xunit;

namespace WelmeLin.Tests
{
    /// <summary>
    /// One test a job: a DradeTraSIFI and its EndpointComponents joined as the example host joins
    /// them, against the device stand-in (nodes A1 and A2, group G1 of both).
    /// </summary>
    public class DriverTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test's driver and components are
        /// configured with an ID of their own, starting at 11.
        /// </summary>
        static ushort lastProcessorID = 10;

        readonly ushort processorID = ++lastProcessorID;
        /// <summary>
        /// These credentials must match those driver.Configure passes below, or the session answers
        /// "Login incorrect" and goes back to the user prompt.
        /// </summary>
        readonly Device device = new Device("admin", "secret", new[] { "A1", "A2" },
            new Dictionary<string, List<string>> { ["G1"] = new List<string> { "A1", "A2" } });
        readonly DradeTraSIFI driver = new DradeTraSIFI();
        readonly List<EndpointComponent> components = new List<EndpointComponent>();
        /// <summary>The last value of each callback: "OnInitializeChange", "c1.position", ...</summary>
        readonly ConcurrentDictionary<string, ushort> last = new ConcurrentDictionary<string, ushort>();
        /// <summary>
        /// OnError texts in arrival order; ErrorCodesGiveTheirTexts compares the whole queue, so
        /// the order counts.
        /// </summary>
        readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
        readonly ConcurrentQueue<string> debug = new ConcurrentQueue<string>();
        /// <summary>What the driver writes to the serial line.</summary>
        readonly ConcurrentQueue<string> sent = new ConcurrentQueue<string>();
        /// <summary>
        /// Replies from the serial session, drained by the feeder thread of Start; CompleteAdding
        /// in Dispose ends that thread's loop.
        /// </summary>
        readonly BlockingCollection<string> toDriver = new BlockingCollection<string>();

        /// <summary>
        /// Components first, then the driver, as the host does. A component is target:node or
        /// group:node:group.
        /// </summary>
        void Configure(bool serial, params string[] specs)
        {
            foreach (string spec in specs)
            {
                // The parts are the kind, the node and, for a group, the group name; a target has
                // no third part and gets an empty group name.
                string[] part = spec.Split(':');
                EndpointComponent component = new EndpointComponent();
                // Names follow creation order across all specs, c1, c2, ..., which the Wait
                // helpers and tests rely on; the lambdas below capture this name.
                string name = "c" + (components.Count + 1);
                component.OnInitializeChange = x => last[name + ".initialized"] = x;
                component.OnPositionChange = x => last[name + ".position"] = x;
                // Kind 1 marks a group and 0 a target: "group:A1:G1" gives (1, "A1", "G1") and
                // "target:A2" gives (0, "A2", "").
                component.Configure(processorID, (ushort)(part[0] == "group" ? 1 : 0), part[1], (part.Length > 2) ? part[2] : string.Empty);
                components.Add(component);
            }
            driver.ClientSocketStatus = x => last["ClientSocketStatus"] = x;
            driver.OnCommunicatingChange = x => last["OnCommunicatingChange"] = x;
            driver.OnInitializeChange = x => last["OnInitializeChange"] = x;
            driver.OnError = x => errors.Enqueue(x.ToString());
            driver.SendDebug = x => debug.Enqueue(x.ToString());
            // On a serial link Start replaces this handler so that what is sent also reaches the
            // session.
            driver.OnRS232Transmit = x => sent.Enqueue(x.ToString());
            driver.Configure((ushort)(serial ? 1 : 0), processorID, "127.0.0.1", "admin", "secret", 0);
        }

        /// <summary>
        /// Telnet: the stand-in listens on port 23. Serial: its line handling is fed from
        /// OnRS232Transmit, and its replies go to RS232Response from a thread of their own.
        /// </summary>
        void Start(bool serial, params string[] specs)
        {
            Configure(serial, specs);
            if (serial)
            {
                // Opened with telnet off, the session sends the "Username:" prompt at once; it
                // waits in toDriver until the feeder thread starts below.
                Session session = device.Open(false, x => toDriver.Add(x));
                driver.OnRS232Transmit = x =>
                {
                    sent.Enqueue(x.ToString());
                    session.Feed(x.ToString());
                };
                // Replies reach the driver on a thread of their own rather than inside the
                // driver's transmit call; IsBackground keeps the thread from holding the test
                // process open.
                new Thread(() =>
                {
                    foreach (string x in toDriver.GetConsumingEnumerable()) driver.RS232Response(x);
                }) { IsBackground = true }.Start();
            }
            else device.Listen(Device.TELNET_PORT, true);
            // Connect comes last, once the listener or the session is in place.
            driver.Connect();
        }

        void WaitFor(string key, ushort value, int milliseconds = 5000)
        {
            ushort now = 0;
            // TryGetValue refreshes now on each spin, so a timeout reports the last value seen, or
            // "unset" if the key was never written.
            Assert.True(SpinWait.SpinUntil(() => last.TryGetValue(key, out now) && now == value, milliseconds),
                string.Format("{0} is {1}, not {2}", key, last.ContainsKey(key) ? now.ToString() : "unset", value));
        }

        /// <summary>
        /// Positions are given per component in creation order: WaitInitialized(100, 60) waits for
        /// the driver, then checks c1 at 100 and c2 at 60.
        /// </summary>
        void WaitInitialized(params ushort[] positions)
        {
            WaitFor("OnInitializeChange", 1);
            for (int i = 0; i < positions.Length; i++)
            {
                WaitFor("c" + (i + 1) + ".initialized", 1);
                WaitFor("c" + (i + 1) + ".position", positions[i]);
            }
        }

        /// <summary>
        /// Each of the first count components must fall back to 0 for both initialized and
        /// position.
        /// </summary>
        void WaitUninitialized(int count)
        {
            WaitFor("OnInitializeChange", 0);
            for (int i = 1; i <= count; i++)
            {
                WaitFor("c" + i + ".initialized", 0);
                WaitFor("c" + i + ".position", 0);
            }
        }

        int DevicePosition(string node)
        {
            lock (device.positions) return device.positions[node];
        }

        void SetDevicePosition(string node, int position)
        {
            lock (device.positions) device.positions[node] = position;
        }

        /// <summary>
        /// Driver first, then the device, then CompleteAdding, which ends the feeder thread's loop;
        /// a telnet test has no feeder and the call only marks the empty collection complete.
        /// </summary>
        public void Dispose()
        {
            driver.Disconnect();
            device.Stop();
            toDriver.CompleteAdding();
        }

        [Fact]
        public void TelnetLinkLogsInAndInitializesEveryComponent()
        {
            // Two components sit on node A1 (c1 as a target, c3 as a member of G1) and one, c2, on
            // A2.
            Start(false, "target:A1", "target:A2", "group:A1:G1");
            // Set right after Start, ahead of the first position reads: A2 at 40 reads back as 60.
            SetDevicePosition("A2", 40);
            WaitFor("ClientSocketStatus", 1);
            WaitFor("OnCommunicatingChange", 1);
            WaitInitialized(100, 60, 100);
            // The device asked DO 24 and WILL 3: the driver answered WONT 24 and DONT 3.
            Assert.Equal(new[] { "252 24", "254 3" }, device.sessions.Single().Options);

            // A short reply after the longer seq messages is read without what they left behind.
            components[0].MoveTo(90);
            WaitFor("c1.position", 90);
            SetDevicePosition("A1", 40);
            // StatusPosition asks again, and A1 at 40 reads back as 100 - 40 = 60.
            components[0].StatusPosition();
            WaitFor("c1.position", 60);
        }

        [Fact]
        public void SerialLinkLogsInAndInitializesEveryComponent()
        {
            Start(true, "target:A1", "target:A2", "group:A1:G1");
            WaitFor("OnCommunicatingChange", 1);
            WaitInitialized(100, 100, 100);
            // The login is the first two writes, the user and then the password, each ending in
            // CR, the line end the session splits on.
            Assert.Equal(new[] { "admin\r", "secret\r" }, sent.Take(2));
            // A write without CR would stay pending in the session, so every write must end in
            // one.
            Assert.All(sent, x => Assert.EndsWith("\r", x));

            // Serial reads split lines anywhere: a read that ends one line and starts the next
            // must keep the start for the next read.
            string first = "{\"method\":\"sdn.move.seq\",\"params\":{\"seq\":" + components[0].seqID + ",\"position\":70}}";
            string second = "{\"method\":\"sdn.move.seq\",\"params\":{\"seq\":" + components[1].seqID + ",\"position\":40}}";
            driver.RS232Response(first.Substring(0, 20));
            driver.RS232Response(first.Substring(20) + "\r\n" + second.Substring(0, 20));
            driver.RS232Response(second.Substring(20) + "\r\n");
            // Seq positions are device positions too: 70 gives c1 30 and 40 gives c2 60.
            WaitFor("c1.position", 30);
            WaitFor("c2.position", 60);
        }

        [Fact]
        public void MoveToSendsTheInvertedPercentAndFollowsTheSeq()
        {
            Start(true, "target:A1", "group:A1:G1");
            WaitInitialized(100, 100);
            // MoveTo(30) sends 100 - 30 = 70 as a percent with c1's seq; c2, the group component
            // on the same node A1, follows to 30 as well.
            components[0].MoveTo(30);
            WaitFor("c1.position", 30);
            WaitFor("c2.position", 30);
            Assert.Equal(70, DevicePosition("A1"));
            Assert.Contains(sent, x => x.Contains("\"method\":\"sdn.move.to\",\"params\":[{\"targetID\":\"A1\"},{\"position\":70},{\"type\":\"percent\"},{\"seq\":" + components[0].seqID + "}]"));
        }

        [Fact]
        public void MoveUpDownAndStopReachTheirNodesAndAGroupMovesAllItsNodes()
        {
            Start(true, "target:A1", "target:A2", "group:A1:G1");
            WaitInitialized(100, 100, 100);

            // c3 is the G1 component: moving it down takes both A1 and A2 to device 100, which
            // reads 0 on c1 and c3.
            components[2].MoveDown();
            WaitFor("c1.position", 0);
            WaitFor("c3.position", 0);
            Assert.True(SpinWait.SpinUntil(() => DevicePosition("A2") == 100, 3000));

            components[0].MoveUp();
            // Stop is sent only once A1 has left 100, so the node halts somewhere between the
            // ends.
            Assert.True(SpinWait.SpinUntil(() => DevicePosition("A1") <= 80, 3000));
            components[0].MoveStop();
            // The pause lets the stop settle before the position is read; a node stopped at, say,
            // 55 must then read 45 on c1.
            Thread.Sleep(1000);
            int stopped = DevicePosition("A1");
            Assert.InRange(stopped, 1, 99);
            WaitFor("c1.position", (ushort)(100 - stopped));
            // A2, untouched by the target moves, is still at 100 from the group move.
            Assert.Equal(100, DevicePosition("A2"));
        }

        [Fact]
        public void RelativeMovesGoInPulsesAndThePollReadsThemBack()
        {
            Start(true, "target:A1");
            WaitInitialized(100);
            components[0].MoveRelativeDown(300);
            Assert.True(SpinWait.SpinUntil(() => DevicePosition("A1") == 30, 3000));
            components[0].MoveRelativeUp(100);
            // No seq: the component learns the new position from the poll that follows, 5 s on.
            WaitFor("c1.position", 80, 9000);
            Assert.Contains(sent, x => x.Contains("\"params\":[{\"targetID\":\"A1\"},{\"value\":300},{\"type\":\"pulses\"},{\"direction\":\"down\"}]"));
            Assert.Contains(sent, x => x.Contains("{\"value\":100},{\"type\":\"pulses\"},{\"direction\":\"up\"}]"));
        }

        [Fact]
        public void IntermediatePositionMoves()
        {
            Start(true, "target:A1");
            WaitInitialized(100);
            components[0].MoveIP(2);
            WaitFor("c1.position", 50);
            components[0].MoveIPNext();
            WaitFor("c1.position", 25);
            components[0].MoveIPPrev();
            WaitFor("c1.position", 50);
            // None of these steps is answered with an error, unlike MoveIP(9) in
            // ErrorRepliesReachOnErrorWithTheirText.
            Assert.Empty(errors);
        }

        [Fact]
        public void MovesBeforeInitializationSendNothing()
        {
            // Configure and Connect without Start: nothing answers on the serial line, so the
            // driver never logs in or initializes.
            Configure(true, "target:A1");
            driver.Connect();
            EndpointComponent component = components[0];
            component.MoveUp();
            component.MoveDown();
            component.MoveStop();
            component.MoveTo(30);
            component.MoveRelativeUp(10);
            component.MoveRelativeDown(10);
            component.MoveIP(1);
            component.MoveIPNext();
            component.MoveIPPrev();
            // None of the nine moves writes to the line before initialization.
            Assert.Empty(sent);
            component.StatusPosition();
            // A status request is the exception: it goes out once while uninitialized.
            Assert.Single(sent);
        }

        [Fact]
        public void ErrorRepliesReachOnErrorWithTheirText()
        {
            Start(true, "target:A9", "target:A1");
            WaitFor("c2.initialized", 1);
            Assert.True(SpinWait.SpinUntil(() => errors.Contains("Code -33001 [The target node is unreachable]"), 5000));
            // MoveIP(9) is answered with the generic command failure.
            components[1].MoveIP(9);
            Assert.True(SpinWait.SpinUntil(() => errors.Contains("Code -33000 [Command Failed]"), 5000));
        }

        [Fact]
        public void PollReadsBackAPositionChangedAtTheDevice()
        {
            Start(true, "target:A1", "target:A2");
            WaitInitialized(100, 100);
            // Changed at the device only, so it takes a poll to read 40 as 60 on c1.
            SetDevicePosition("A1", 40);
            driver.Poll();
            WaitFor("c1.position", 60);

            // A poll time of 0 minutes polls again as soon as a poll is done.
            SetDevicePosition("A2", 10);
            // Enabling the poll reads A2 at 10 as 90 with no explicit Poll call; it is turned off
            // again before Dispose.
            driver.EnablePoll(1);
            WaitFor("c2.position", 90);
            driver.EnablePoll(0);
        }

        [Fact]
        public void DisconnectAndInitializeZeroStayDown()
        {
            Start(false, "target:A1", "target:A2");
            WaitInitialized(100, 100);
            // A requested disconnect takes both components and the driver down to 0 and closes the
            // socket.
            driver.Disconnect();
            WaitUninitialized(2);
            WaitFor("ClientSocketStatus", 0);

            // Initialize(1) brings the link and components back up; Initialize(0) takes them down
            // as Disconnect does.
            driver.Initialize(1);
            WaitInitialized(100, 100);
            driver.Initialize(0);
            WaitUninitialized(2);
            // The driver would try again 5 s after an unexpected drop: it must not here.
            Thread.Sleep(6000);
            Assert.Equal(0, last["ClientSocketStatus"]);
            Assert.Equal(0, last["c1.initialized"]);
        }

        [Fact]
        public void DroppedLinkReinitializesAndReconnects()
        {
            Start(false, "target:A1", "target:A2");
            WaitInitialized(100, 100);
            device.Stop();
            WaitFor("ClientSocketStatus", 0);
            WaitUninitialized(2);

            // Changed while the link is down, so the reinitialization reads 30 as 70.
            SetDevicePosition("A1", 30);
            device.Listen(Device.TELNET_PORT, true);
            // 15 s leaves room for the 5 s retry delay plus the reconnect and login.
            WaitFor("ClientSocketStatus", 1, 15000);
            WaitInitialized(70, 100);
        }

        [Fact]
        public void DebugLinesOnlyWhileEnabled()
        {
            Start(true, "target:A1");
            WaitInitialized(100);
            // Debug is off by default: login and initialization queued no line.
            Assert.Empty(debug);

            driver.EnableDebug(1);
            // Each phase changes the position, so awaiting the new value shows the reply was
            // handled before the debug lines are counted.
            SetDevicePosition("A1", 10);
            components[0].StatusPosition();
            WaitFor("c1.position", 90);
            Assert.NotEmpty(debug);
            // Each line carries the driver name and this test's processor ID in brackets.
            Assert.All(debug, x => Assert.Matches(@"^DradeTra\[ " + processorID + @" \]\[ .* \]$", x));

            driver.EnableDebug(0);
            int count = debug.Count;
            SetDevicePosition("A1", 20);
            components[0].StatusPosition();
            WaitFor("c1.position", 80);
            // A full request and reply while disabled adds no line.
            Assert.Equal(count, debug.Count);
        }

        [Fact]
        public void StatusRequestsAreAnsweredAndTheQueueGoesOn()
        {
            Start(true, "target:A1", "group:A1:G1");
            WaitInitialized(100, 100);
            SetDevicePosition("A1", 40);
            components[0].StatusPing();
            components[0].StatusInfo();
            components[0].StatusPosition();
            // Well inside the 5 s that an unanswered request would hold the queue. The other
            // component on the same node takes the reply too.
            WaitFor("c1.position", 60, 2000);
            WaitFor("c2.position", 60);
            // Keeps only status method names, dropping the login lines and other requests, then
            // checks that the last three went out in call order.
            string[] methods = sent.Select(x => Regex.Match(x, "sdn\\.status\\.\\w+").Value).Where(x => x != "").ToArray();
            Assert.Equal(new[] { "sdn.status.ping", "sdn.status.info", "sdn.status.position" }, methods.Skip(methods.Length - 3));
            Assert.Empty(errors);
        }

        [Fact]
        public void RequestJsonPutsTheDestinationFirst()
        {
            Request to = Builder.GetRequest(null, ParamMap.TARGET, "A1", SystemMap.UAI, InterfaceMap.MOVE, MethodMap.TO,
                new List<Parameter> { new PositionParameter(70), new TypeParameter(TypeMap.PERCENT.cmd), new SeqParameter(5) });
            // The destination given apart from the other parameters still comes first in params,
            // and id ends the object.
            Assert.Equal("{\"method\":\"sdn.move.to\",\"params\":[{\"targetID\":\"A1\"},{\"position\":70},{\"type\":\"percent\"},{\"seq\":5}],\"id\":" + to.id + "}", to.ToString());
            Request up = Builder.GetRequest(null, ParamMap.GROUP, "G1", SystemMap.UAI, InterfaceMap.MOVE, MethodMap.UP);
            Assert.Equal("{\"method\":\"sdn.move.up\",\"params\":[{\"groupID\":\"G1\"}],\"id\":" + up.id + "}", up.ToString());
            // The two requests built one after the other here get consecutive ids.
            Assert.Equal(to.id + 1, up.id);
        }

        [Fact]
        public void ErrorCodesGiveTheirTexts()
        {
            Configure(true, "target:A1");
            // Serial link with no session: the only replies are those written below.
            driver.Connect();
            string[] expected =
            {
                "Code -33001 [The target node is unreachable]",
                "Code -32700 [Invalid JSON was received by the server]",
                "Code -32602 [Invalid method parameter(s)]",
                "Code -12345 [Unknown Error]",
            };
            foreach (string text in expected)
            {
                // Each reply answers the request out, so the next one goes out at once.
                components[0].StatusPosition();
                // The id comes from the request just sent, so each reply answers the one
                // outstanding request.
                uint id = JObject.Parse(sent.Last())["id"].Value<uint>();
                // The code is the second word of the expected text, "-33001" from "Code -33001
                // [...]"; -12345 has no text of its own and is reported as Unknown Error.
                driver.RS232Response("{\"id\":" + id + ",\"error\":" + text.Split(' ')[1] + "}\r\n");
            }
            // One error per reply, in reply order.
            Assert.Equal(expected, errors);
        }
    }
}
