/*
 * Drives one controller connection. It owns the request queue, picks a Telnet or RS-232 transport
 * by index, and routes device replies to the registered components that share its command
 * processor id. SendMessage records each outgoing request as lastOut, and DataReceived parses each
 * reply, passes it to that sender when the ids match, and then releases the queue with
 * GoodResponse. The first parsed reply starts the queue and asks the components for their state,
 * and once all of them report ready they are refreshed and polling starts.
 */
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes
using System;
using System.Collections.Generic;
using CCI_Library;
using Newtonsoft.Json;

namespace WelmeLin
{
    public class DradeTraSIFI : ICommUtil, IMainProcess, IComponentListener, ITCPTransportListener, ITransportListener, IRS232Listener
    {
        /// <summary>
        /// Handed to the queue helper through GetHeartbeatTime and GetResponseTime.
        /// </summary>
        private const int HEARTBEAT_TIME = 30000;
        private const int RESPONSE_TIME = 5000;
        private const int BUFFERSIZE = 1024;
        /// <summary>
        /// One minute in timer milliseconds. Configure multiplies the poll setting by it, so a
        /// setting of 5 gives 300000 ms between polls.
        /// </summary>
        private const int POLL_TIME_DEFAULT = 60000;
        /// <summary>
        /// Queue indices passed to PriorityCommUtil. Enqueue without a priority and the heartbeat
        /// ping both use POLL_QUEUE.
        /// </summary>
        public const int CMD_QUEUE = 0;
        public const int POLL_QUEUE = 1;

        private PriorityCommUtil<Request> comm;
        private ByteBuffer buffer;
        /// <summary>
        /// The request currently awaiting a reply. DataReceived matches reply ids against it and
        /// clears it before the queue may send again.
        /// </summary>
        private Request lastOut;
        /// <summary>
        /// communicating turns on at the first parsed reply, initialized turns on when every
        /// component reports ready, and initializing stops GetInitialized from querying the
        /// components twice.
        /// </summary>
        private bool communicating;
        private bool initialized;
        private bool initializing;
        private string username;
        private string password;
        /// <summary>
        /// Heartbeat pings address this id with the TARGET parameter kind.
        /// </summary>
        private string id;
        private ParamMap type;
        private List<ITransport> transports;
        private ITransport activeTransport;
        private ushort commandProcessorID;
        /// <summary>
        /// Set only by RegisterMe during Configure, and Connect does nothing until then.
        /// </summary>
        private bool ready;
        /// <summary>
        /// True between Connect and Disconnect. A dropped link only triggers reconnection while it
        /// is set.
        /// </summary>
        private bool running;
        /// <summary>
        /// Serializes DataReceived so replies are parsed one at a time.
        /// </summary>
        private CMutex @lock;
        private bool poll;
        private bool debug;
        private long pollTime;
        private CTimer pollTimer;

        public DradeTraSIFI()
        {
            transports = new List<ITransport>();
            // The list order defines the index chosen in Configure: 0 selects Telnet and 1 selects
            // RS-232.
            transports.Add(new TelnetTransportComm());
            transports.Add(new RS232TransportComm(this));
            comm = new PriorityCommUtil<Request>(this);
            buffer = new ByteBuffer();
            lastOut = null;
            communicating = false;
            initialized = false;
            initializing = false;
            username = string.Empty;
            password = string.Empty;
            id = "*";
            type = ParamMap.TARGET;
            activeTransport = null;
            commandProcessorID = 0;
            ready = false;
            running = false;
            @lock = new CMutex();
            poll = false;
            debug = false;
            pollTime = POLL_TIME_DEFAULT;
            pollTimer = null;
        }

        /// <summary>
        /// Sets the SIMPL Signal to send Debug Strings
        /// </summary>
        public StringCallback SendDebug { get; set; }

        private void Debug(string msg)
        {
            // Output needs both an attached debug sink and EnableDebug switched on.
            if (SendDebug != null)
                if (debug) SendDebug(string.Format("DradeTra[ {0} ][ {1} ]", commandProcessorID, msg));
        }

        /// <summary>
        /// Sets SIMPL Signal to Report Socket Connect Status
        /// </summary>
        public IntegerCallback ClientSocketStatus { get; set; }

        /// <summary>
        /// Sets The SIMPL Signal to Report Initialized State
        /// </summary>
        public IntegerCallback OnInitializeChange { get; set; }

        /// <summary>
        /// Sets The SIMPL Signal to Report Communication State w/Device
        /// </summary>
        public IntegerCallback OnCommunicatingChange { get; set; }

        /// <summary>
        /// Sets the SIMPL Signal to send transmitted data
        /// </summary>
        public StringCallback OnRS232Transmit { get; set; }

        /// <summary>
        /// Sets the SIMPL Signal to send errors
        /// </summary>
        public StringCallback OnError { get; set; }

        private void SendError(string msg)
        {
            if (OnError != null) OnError(msg);
        }

        private void ProcessError(Response response)
        {
            try
            {
                // A response of another type makes the cast throw, and the empty catch then
                // reports nothing.
                ErrorResponse resp = (ErrorResponse)response;
                switch (resp.error)
                {
                    case -33000:
                        SendError(string.Format("Code {0} [Command Failed]", resp.error));
                    break;

                    case -33001:
                        SendError(string.Format("Code {0} [The target node is unreachable]", resp.error));
                    break;

                    // -32700 through -32603 are the standard JSON-RPC error codes. Any code not
                    // listed is reported as unknown.
                    case -32700:
                        SendError(string.Format("Code {0} [Invalid JSON was received by the server]", resp.error));
                    break;

                    case -32600:
                        SendError(string.Format("Code {0} [The JSON sent is not a valid Request object]", resp.error));
                    break;

                    case -32601:
                        SendError(string.Format("Code {0} [The method does not exist or is not available]", resp.error));
                    break;

                    case -32602:
                        SendError(string.Format("Code {0} [Invalid method parameter(s)]", resp.error));
                    break;

                    case -32603:
                        SendError(string.Format("Code {0} [Internal JSON-RPC error]", resp.error));
                    break;

                    default:
                        SendError(string.Format("Code {0} [Unknown Error]", resp.error));
                    break;
                }
            }
            catch (Exception )
            {
            }
        }

        private void SetIsCommunicating(bool state)
        {
            if (communicating != state)
            {
                communicating = state;
                // Any change clears initializing, so after a reconnect GetInitialized queries the
                // components again.
                initializing = false;
                if (OnCommunicatingChange != null) OnCommunicatingChange(CrestronSimplPlusHelper.ToCrestronBool(state));
            }
        }
        private void SetIsInitialized(bool state)
        {
            if (initialized != state)
            {
                initialized = state;
                // Dropping to uninitialized resets the components so the next initialization round
                // fetches their state again.
                if (!state) // if going uninitialized
                {
                    // Get My components
                    List<Component> myComponents = ComponentUtil.GetComponents(this.commandProcessorID);

                    // Reinitialize all components
                    foreach (Component component in myComponents)
                        component.Reinitialize();
                }
                if (state) // if going initialized
                {
                    initializing = false;
                    // Completing initialization asks every component to refresh.
                    Refresh();
                }
                if (OnInitializeChange != null) OnInitializeChange(CrestronSimplPlusHelper.ToCrestronBool(state));
            }
        }

        private void RegisterMe()
        {
            ComponentUtil.RegisterComponentListener(this);
            // Configure has to run before Connect does anything, because ready is only set here.
            ready = true;
        }

        private void Refresh()
        {
            // Get My components
            List<Component> myComponents = ComponentUtil.GetComponents(this.commandProcessorID);

            // Refresh all components
            foreach (Component component in myComponents)
                component.Refresh();
        }

        private void StatusPing()
        {
            // Naming this driver as sender makes DataReceived parse the reply as a heartbeat and
            // lets ProcessResponse report it to the queue.
            Request req = Builder.GetRequest(this, type, id, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.PING);
            Enqueue(req, POLL_QUEUE);
        }

        /// <summary>
        /// Start comms by either telling TCP to connect or starting the command queue
        /// </summary>
        public void Connect()
        {
            Debug("Connect");
            if (ready)
            {
                running = true;
                // A Telnet link only opens the socket here, and its queue starts in DataReceived
                // at the first parsed reply. RS-232 has no connect step, so its queue starts at
                // once.
                if (activeTransport is ITCPTransport)
                {
                    ITCPTransport tcpTransport = (ITCPTransport)activeTransport;
                    if (!tcpTransport.IsConnected())
                        tcpTransport.Connect();
                }
                else if (activeTransport != null)
                    comm.Start();
            }
        }

        /// <summary>
        /// Stop communicating, releasing all resources
        /// </summary>
        public void Disconnect()
        {
            // running is cleared first so that a later drop report reaching ConnectStatusChange is
            // not treated as an unexpected loss.
            running = false;
            if (activeTransport is ITCPTransport)
                ((ITCPTransport)activeTransport).Disconnect();
            buffer.Clear();
            comm.Stop();
            StopPollTimer();
            SetIsCommunicating(false);
            // Going uninitialized resets all components, so the next connection rebuilds their
            // state.
            SetIsInitialized(false);
        }

        /// <summary>
        /// Sets The SIMPL Signal Enable/Disable (Connect/Disconnect)
        /// </summary>
        /// <param name="state"></param>
        public void Initialize(ushort state)
        {
            // Always tears down first, so enabling while already running restarts the connection.
            Disconnect();
            if (state.FromCrestronBool()) Connect();
        }

        /// <summary>
        /// Configure the transport, credentials and poll time for the device.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public void Configure(ushort type, ushort commandProcessorID, string ip, string username, string password, ushort pollTime)
        {
            this.username = username;
            this.password = password;
            this.pollTime = (long)pollTime * POLL_TIME_DEFAULT;
            // An out-of-range type leaves activeTransport as it was.
            if (type < transports.Count)
                activeTransport = transports[type];

            this.commandProcessorID = commandProcessorID;
            // The transport receives this driver as its listener together with the credentials.
            activeTransport.Configure(this, username, password);
            if (activeTransport is ITCPTransport) ((ITCPTransport)activeTransport).SetIPAddress(ip);
            // Registration follows the processor id assignment because the component lookup
            // filters on listenerID.
            RegisterMe();
            Debug("MyComponentCount:" + ComponentUtil.GetComponents(this.commandProcessorID).Count);
        }

        public void RS232Response(string msg)
        {
            // Serial text arriving from SIMPL goes to the RS-232 transport, which answers login
            // prompts and forwards complete lines to DataReceived.
            if (activeTransport is IRS232Transport) ((IRS232Transport)activeTransport).FromDevice(msg);
        }

        public void EnablePoll(ushort state)
        {
            poll = state.FromCrestronBool();
            // StartPollTimer only creates a timer when none exists, so enabling twice does not
            // stack timers.
            if (poll) StartPollTimer();
            else StopPollTimer();
        }

        public void EnableDebug(ushort state)
        {
            debug = state.FromCrestronBool();
        }

        public void Poll()
        {
            try
            {
                List<Component> myComponents = ComponentUtil.GetComponents(commandProcessorID);
                foreach (Component c in myComponents) c.Poll();
            }
            catch (Exception e)
            {
                Debug("Poll.Exception:" + e.Message);
            }
        }

        private void StartPollTimer()
        {
            if ((pollTimer == null) && (poll))
            {
                // pollTime is in milliseconds, already scaled by Configure.
                pollTimer = new CTimer(PollTimerEvent, pollTime);
            }
        }

        private void StopPollTimer()
        {
            if (pollTimer != null)
            {
                pollTimer.Dispose();
                pollTimer = null;
            }
        }

        private void PollTimerEvent(object sender)
        {
            // Each firing disposes the timer and creates a fresh one after polling. At most one
            // timer is held, and the gap between polls is pollTime plus the time Poll takes.
            StopPollTimer();
            Poll();
            StartPollTimer();
        }

        /// <summary>
        /// Test handler for failed transmits
        /// </summary>
        public void FailedResponse()
        {
            Debug("FailedResponse: " + lastOut.ToString());
        }

        public int GetHeartbeatTime()
        {
            return HEARTBEAT_TIME;
        }

        public void GetInitialized()
        {
            // Repeated calls are ignored until initializing is cleared by a change in
            // communication state or by completed initialization.
            if (!initializing)
            {
                initializing = true;

                // Get My components
                List<Component> myComponents = ComponentUtil.GetComponents(this.commandProcessorID);

                // With no components there is nothing to wait for, so the driver counts as
                // initialized right away.
                if (myComponents.Count == 0) SetIsInitialized(true);
                else
                {
                    // Ask those components to get their current state
                    foreach (Component component in myComponents)
                        component.GetInitialized();
                }
            }
        }

        public int GetResponseTime()
        {
            return RESPONSE_TIME;
        }

        /// <summary>
        /// All components are or not initialized
        /// </summary>
        /// <returns></returns>
        public bool IsInitialized()
        {
            // Check if we're even communicating first
            if (!communicating) return false;

            // Get My components
            List<Component> myComponents = ComponentUtil.GetComponents(this.commandProcessorID);

            // Check if any components are not initialized
            foreach (Component component in myComponents)
                if (!component.IsInitialized())
                {
                    return false;
                }
            // Reached when every component reports initialized, which includes the case where
            // there are none.
            return true;
        }

        public void Reconnect()
        {
            Connect();
        }

        public void SendHeartbeat()
        {
            // Pings only while the queue reports ready.
            if (comm.IsReady()) StatusPing();
        }

        /// <summary>
        /// Send a request through the active transport
        /// </summary>
        /// <param name="msg"></param>
        public void SendMessage(object msg)
        {
            try
            {
                if ((msg is Request) && activeTransport != null)
                {
                    // Stored before the send so that DataReceived can match the reply by id. The
                    // length passed is the character count of the JSON text.
                    lastOut = (Request)msg;
                    Debug("SendMessage: " + lastOut.ToString());
                    activeTransport.SendMessage(lastOut.ToString(), lastOut.ToString().Length);
                }
            }
            catch (Exception e)
            {
                Debug("SendMessage.Exception: " + e.Message);
            }
        }

        public void Strikeout()
        {
            Debug("Strikeout");
            Disconnect();
            // After a full disconnect, the queue is told to schedule a reconnection.
            comm.StartReconnectionTimer();
        }

        public void sendTrace(string msg)
        {
            Debug(msg);
        }

        public void ProcessResponse(Request request, Response response)
        {
            // Only replies to ping requests are acted on here, and they tell the queue the
            // heartbeat arrived.
            if (request != null && request.method.Contains(InterfaceMap.STATUS.cmd + "." + MethodMap.PING.cmd))
                comm.ReceivedHeartbeat();
        }

        public void StartPositionPoll()
        {
        }

        public ushort listenerID
        {
            get
            {
                // ComponentUtil uses this value to pick the components this driver listens to.
                return commandProcessorID;
            }
        }

        /// <summary>
        /// Add request to the queue
        /// </summary>
        /// <param name="request"></param>
        public void Enqueue(Request request)
        {
            try
            {
                // Requests enqueued without a priority go on POLL_QUEUE.
                comm.Enqueue(request, POLL_QUEUE);
            }
            catch (Exception e)
            {
                Debug("Enqueue.Exception: " + e.Message);
            }
        }

        public void Enqueue(Request request, ushort priority)
        {
            try
            {
                comm.Enqueue(request, priority);
            }
            catch (Exception e)
            {
                Debug("Enqueue.Exception: " + e.Message);
            }
        }

        void IComponentListener.Debug(string msg)
        {
            Debug("IComponentListener.Debug: " + msg);
        }

        public void ConnectStatusChange(bool state)
        {
            Debug(string.Format("ConnectStatusChange: {0}", state));
            // Any link change discards partial data.
            buffer.Clear();
            // A drop while running is unexpected, so the driver tears down and the queue schedules
            // a reconnect. Disconnect clears running, so a deliberate disconnect skips this.
            if (running && !state) // disconnect, if running
            {
                Disconnect();
                comm.StartReconnectionTimer();
            }
            if (state) comm.StopReconnectionTimer();

            if (ClientSocketStatus != null) ClientSocketStatus(CrestronSimplPlusHelper.ToCrestronBool(state));
        }

        public void ErrorChange(string error)
        {
            Debug(string.Format("Error: {0}", error));
        }

        /// <summary>
        /// incoming data from transport
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="length"></param>
        public void DataReceived(string msg, int length)
        {
            try
            {
                @lock.WaitForMutex();

                Debug(string.Format("DataReceived: {0}", msg));

                // Starts as an empty Response, so a message that fails to parse still counts as a
                // reply for the communicating check below. It is only null when deserialization
                // returns null.
                Response response = new Response();

                try
                {
                    // Tested in order: sequence notifications first; then, while this driver's own
                    // ping is outstanding, any reply is read as a heartbeat; then messages
                    // containing "error"; and otherwise a standard response. A sequence
                    // notification goes to the component holding that seqID and to every component
                    // with the same deviceID.
                    if (msg.Contains("seq"))
                    {
                        SeqResponse seqResp = JsonConvert.DeserializeObject<SeqResponse>(msg.Replace("\r", ""));
                        Component component = ComponentUtil.GetComponents(this.commandProcessorID).Find(x => x.seqID == seqResp.@params.seq);
                        if (component != null)
                        {
                            List<Component> components = ComponentUtil.GetComponents(this.commandProcessorID).FindAll(x => x.deviceID == component.deviceID);
                            foreach (Component c in components) c.ProcessSeqResponse(seqResp);
                        }
                    }
                    else if (lastOut != null && lastOut.sender == this) response = JsonConvert.DeserializeObject<HeartbeatResponse>(msg.Replace("\r", ""));
                    else if (msg.Contains("error"))
                    {
                        // Error replies are also reported through OnError.
                        response = JsonConvert.DeserializeObject<ErrorResponse>(msg.Replace("\r", ""));
                        ProcessError(response);
                    }
                    else response = JsonConvert.DeserializeObject<StandardResponse>(msg.Replace("\r", ""));
                }
                catch (Exception)
                {
                }

                if (response != null)
                {
                    if (lastOut != null && lastOut.id == response.id) // if the response matches this request
                    {
                        lastOut.sender.ProcessResponse(lastOut, response); // process the response as part of that device
                        // Update coupled input/output loops
                        if (lastOut.method.Contains(InterfaceMap.STATUS.cmd + "." + MethodMap.POSITION.cmd))
                        {
                            // Position replies are also passed to every other component with the
                            // same deviceID, so coupled inputs and outputs stay in step.
                            Component sender = ComponentUtil.GetComponents(this.commandProcessorID).Find(x => x == lastOut.sender);
                            if (sender != null)
                            {
                                List<Component> components = ComponentUtil.GetComponents(this.commandProcessorID).FindAll(x => x.deviceID == sender.deviceID);
                                foreach (Component component in components)
                                {
                                    if (component != sender) component.ProcessResponse(lastOut, response);
                                }
                            }
                        }

                        // Start polling to check that move completed
                        if (lastOut.method.Contains(InterfaceMap.MOVE.cmd + "." + MethodMap.RELATIVE.cmd)) lastOut.sender.StartPositionPoll();

                        // This reply may have been the last one a component was waiting for.
                        if (!initialized && IsInitialized())
                        {
                            SetIsInitialized(true);
                            StartPollTimer();
                        }

                        lastOut = null;
                        // Only now may the next queued request go out: sending it sets lastOut.
                        comm.GoodResponse();
                    }
                    // The first parsed message of a connection starts the queue, marks the link
                    // communicating and asks the components for their state.
                    if (!communicating)
                    {
                        comm.Start();
                        SetIsCommunicating(true);
                        GetInitialized();
                    }

                    // Once all components have been initialized, start the poll timer
                    if (!initialized && IsInitialized())
                    {
                        // Repeats the check above now that communicating may have just turned on.
                        // IsInitialized always returns false while not communicating.
                        SetIsInitialized(true);
                        StartPollTimer();
                    }
                }
                else Debug("Unknown Response: " + msg);
            }
            catch (Exception e)
            {
                Debug(string.Format("DataReceived.Exception: {0}", e.Message));
            }
            finally
            {
                @lock.ReleaseMutex();
            }
        }

        public void ToDevice(string msg)
        {
            if (OnRS232Transmit != null)
            {
                // A carriage return is added only when the text has none, so login replies that
                // already end in one are not doubled.
                if(!msg.Contains("\r")) OnRS232Transmit(msg + "\r");
                else OnRS232Transmit(msg);
            }
        }
    }
}
