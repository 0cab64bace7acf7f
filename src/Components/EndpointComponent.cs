/*
 * Drives one motor target or group. The status and movement methods build Requests through Builder
 * and hand them to the registered listener's queues. ProcessResponse and ProcessSeqResponse store
 * the reported position, inverted, and push it out through the callbacks. That stored position
 * also serves as the initialization flag: movement commands are dropped until it is set. Requests
 * are silently lost until RegisterComponentListener supplies a listener. StartPositionPoll runs
 * three position polls spaced pollTime apart.
 */
using System;

using Crestron.SimplSharp;

using CCI_Library;
using static CCI_Library.CrestronSimplPlusHelper;


namespace WelmeLin.Components
{
    public class EndpointComponent : Component
    {
        private const int POLL_TIME_DEFAULT = 5000; // 5 seconds

        private IComponentListener listener;

        private ParamMap type;
        /// <summary>
        /// Null until a position response arrives, and cleared again by Reinitialize; IsInitialized
        /// reports exactly whether it holds a value.
        /// </summary>
        private ushort? position;

        /// <summary>
        /// pollCounter counts timer firings within one StartPositionPoll run and goes back to 0
        /// when the run ends.
        /// </summary>
        private ushort pollTime;
        private CTimer pollTimer;
        private ushort pollCounter;

        /// <summary>
        /// Both callbacks are optional; when one is null the matching update is skipped.
        /// </summary>
        public IntegerCallback OnInitializeChange { get; set; }
        public IntegerCallback OnPositionChange { get; set; }

        //
        // Constructor
        //
        public EndpointComponent()
        {
            listener = null;

            type = ParamMap.TARGET;
            deviceID = string.Empty;
            groupID = string.Empty;
            position = null;

            pollTime = POLL_TIME_DEFAULT;
            pollTimer = null;
            pollCounter = 0;

            ComponentUtil.GetNextSeqID(this);
        }

        /// <summary>
        /// The numeric type is resolved to a ParamMap entry. Any entry other than TARGET makes the
        /// movement commands address groupID instead of deviceID. Registration happens after every
        /// field is set.
        /// </summary>
        public void Configure(ushort commandProcessorID, ushort type, string deviceID, string groupID)
        {
            this.commandProcessorID = commandProcessorID;
            this.type = ParamMap.Find(type);
            this.deviceID = deviceID;
            this.groupID = groupID;

            ComponentUtil.Register(this);
        }

        // Methods
        public void StatusPing()
        {
            Request request = Builder.GetRequest(this, type, deviceID, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.PING);
            // Status queries go on the poll queue and movement commands on the command queue.
            Enqueue(request, DradeTraSIFI.POLL_QUEUE);
        }

        public void StatusInfo()
        {
            Request request = Builder.GetRequest(this, type, deviceID, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.INFO);
            Enqueue(request, DradeTraSIFI.POLL_QUEUE);
        }

        public void StatusPosition()
        {
            // Position queries always address deviceID under TARGET, whatever type was configured.
            Request request = Builder.GetRequest(this, ParamMap.TARGET, deviceID, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.POSITION);
            Enqueue(request, DradeTraSIFI.POLL_QUEUE);
        }

        public void MoveUp()
        {
            // The ID is computed before the initialization check, so an uninitialized call builds
            // nothing and sends nothing.
            string current_ID = (type == ParamMap.TARGET) ? deviceID : groupID;

            if (IsInitialized())
            {
                Parameter seqID = new SeqParameter(this.seqID);

                // Each movement request carries the destination first, then this component's
                // seqID.
                Request request = Builder.GetRequest(this, type, current_ID, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.UP, new System.Collections.Generic.List<Parameter> { seqID });
                Enqueue(request, DradeTraSIFI.CMD_QUEUE);
            }
        }

        public void MoveDown()
        {
            string current_ID = (type == ParamMap.TARGET) ? deviceID : groupID;

            if (IsInitialized())
            {
                Parameter seqID = new SeqParameter(this.seqID);

                Request request = Builder.GetRequest(this, type, current_ID, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.DOWN, new System.Collections.Generic.List<Parameter> { seqID });
                Enqueue(request, DradeTraSIFI.CMD_QUEUE);
            }
        }

        public void MoveStop()
        {
            string current_ID = (type == ParamMap.TARGET) ? deviceID : groupID;

            if (IsInitialized())
            {
                Parameter seqID = new SeqParameter(this.seqID);

                Request request = Builder.GetRequest(this, type, current_ID, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.STOP, new System.Collections.Generic.List<Parameter> { seqID });
                Enqueue(request, DradeTraSIFI.CMD_QUEUE);
            }
        }

        public void MoveTo(ushort position)
        {
            if (IsInitialized())
            {
                // The device counts the other way. For example, MoveTo(30) sends position 70,
                // given as a percent.
                position = (ushort)(100 - position);    // invert percentage
                string current_ID = (type == ParamMap.TARGET) ? deviceID : groupID;

                Parameter destinationPosition = new PositionParameter(position);
                Parameter positionType = new TypeParameter(TypeMap.PERCENT.cmd);
                Parameter seqID = new SeqParameter(this.seqID);

                Request request = Builder.GetRequest(this, type, current_ID, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.TO, new System.Collections.Generic.List<Parameter> { destinationPosition, positionType, seqID });

                Enqueue(request, DradeTraSIFI.CMD_QUEUE);
            }
        }

        public void MoveRelativeUp(ushort value)
        {
            if (IsInitialized())
            {
                string current_ID = (type == ParamMap.TARGET) ? deviceID : groupID;

                Parameter destinationValue = new ValueParameter(value);
                Parameter valueType = new TypeParameter(TypeMap.PULSES.cmd);
                Parameter direction = new DirectionParameter(DirectionMap.UP.cmd);

                // Relative moves send a pulse count, its type and a direction, and carry no seqID.
                Request request = Builder.GetRequest(this, type, current_ID, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.RELATIVE, new System.Collections.Generic.List<Parameter> { destinationValue, valueType, direction });

                Enqueue(request, DradeTraSIFI.CMD_QUEUE);
            }
        }

        public void MoveRelativeDown(ushort value)
        {
            if (IsInitialized())
            {
                string current_ID = (type == ParamMap.TARGET) ? deviceID : groupID;

                Parameter destinationValue = new ValueParameter(value);
                Parameter valueType = new TypeParameter(TypeMap.PULSES.cmd);
                Parameter direction = new DirectionParameter(DirectionMap.DOWN.cmd);

                Request request = Builder.GetRequest(this, type, current_ID, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.RELATIVE, new System.Collections.Generic.List<Parameter> { destinationValue, valueType, direction });

                Enqueue(request, DradeTraSIFI.CMD_QUEUE);
            }
        }

        public void MoveIPNext()
        {
            string current_ID = (type == ParamMap.TARGET) ? deviceID : groupID;

            if (IsInitialized())
            {
                Parameter seqID = new SeqParameter(this.seqID);

                Request request = Builder.GetRequest(this, type, current_ID, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.NEXT, new System.Collections.Generic.List<Parameter> { seqID });

                Enqueue(request, DradeTraSIFI.CMD_QUEUE);
            }
        }

        public void MoveIPPrev()
        {
            string current_ID = (type == ParamMap.TARGET) ? deviceID : groupID;

            if (IsInitialized())
            {
                Parameter seqID = new SeqParameter(this.seqID);

                Request request = Builder.GetRequest(this, type, current_ID, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.PREV, new System.Collections.Generic.List<Parameter> { seqID });

                Enqueue(request, DradeTraSIFI.CMD_QUEUE);
            }
        }

        public void MoveIP(ushort num)
        {
            if (IsInitialized())
            {
                string current_ID = (type == ParamMap.TARGET) ? deviceID : groupID;

                Parameter destinationValue = new NumParameter(num);
                Parameter seqID = new SeqParameter(this.seqID);

                Request request = Builder.GetRequest(this, type, current_ID, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.IP, new System.Collections.Generic.List<Parameter> { destinationValue, seqID });

                Enqueue(request, DradeTraSIFI.CMD_QUEUE);
            }
        }

        //
        // Helper methods
        //

        private void Enqueue(Request request)
        {
            // Both overloads do nothing before a listener is registered, so early requests are
            // dropped, not queued.
            if (listener != null)
                listener.Enqueue(request);
        }

        private void Enqueue(Request request, ushort priority)
        {
            if (listener != null)
                listener.Enqueue(request, priority);
        }

        private void Debug(string msg)
        {
            if (listener != null)
                listener.Debug(msg);
        }

        private void UpdateInitialized()
        {
            if (OnInitializeChange != null)
                OnInitializeChange(ToCrestronBool(IsInitialized()));
        }

        private void UpdatePosition()
        {
            if (OnPositionChange != null)
            {
                // Reports 0 while the position is unknown.
                ushort value = (position.HasValue) ? position.Value : (ushort)0;
                OnPositionChange(value);
            }
        }

        private void StartPollTimer()
        {
            // Each timer is created fresh and fires once after pollTime milliseconds;
            // PollTimerEvent re-creates it to keep polling.
            if (pollTimer == null)
            {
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

        /// <summary>
        /// Trace for one StartPositionPoll call: firings 1, 2 and 3 each poll and re-arm the timer.
        /// Firing 4 resets the counter and stops the timer, so three polls go out in total.
        /// </summary>
        private void PollTimerEvent(Object sender)
        {
            pollCounter++;

            if (pollCounter <= 3)
            {
                StopPollTimer();
                Poll();
                StartPollTimer();
            }
            else
            {
                pollCounter = 0;
                StopPollTimer();
            }
        }

        //
        // Component overrides
        //
        public override void RegisterComponentListener(IComponentListener requester)
        {
            listener = requester;
        }

        public override void Poll()
        {
            // Polls are skipped until a first position is known; GetInitialized is the call that
            // obtains it.
            if (IsInitialized())
                StatusPosition();
        }

        public override void Reinitialize()
        {
            // Clearing the position makes the component uninitialized again, and subscribers then
            // see false and position 0.
            position = null;

            UpdateInitialized();
            UpdatePosition();
        }

        public override void Refresh()
        {
            UpdateInitialized();
            UpdatePosition();
        }

        public override void Dispose()
        {
            StopPollTimer();
        }

        public override void GetInitialized()
        {
            if (!IsInitialized())
                StatusPosition();
        }

        public override bool IsInitialized()
        {
            // Move commands depend on this check, so they stay blocked until a position response
            // has been processed.
            return position != null;
        }

        public override void ProcessResponse(Request request, Response response)
        {
            try
            {
                StandardResponse standardResponse = response as StandardResponse;

                // A response that isn't a StandardResponse, or a result that doesn't parse,
                // throws. The exception is swallowed and the stored position is left unchanged.
                ushort newPosition = ushort.Parse(standardResponse.result);
                newPosition = (ushort)(100 - newPosition);  // invert data

                // Refresh runs only when the value changes, so repeated identical reports don't
                // fire the callbacks again.
                if (position != newPosition)
                {
                    position = newPosition;

                    Refresh();
                }
            }
            catch (Exception)
            {
            }
        }

        public override void ProcessSeqResponse(SeqResponse response)
        {
            try
            {
                // Any exception here, such as a null @params, is swallowed the same way.
                ushort newPosition = response.@params.position;
                newPosition = (ushort)(100 - newPosition);  // invert data

                if (position != newPosition)
                {
                    position = newPosition;

                    Refresh();
                }
            }
            catch (Exception)
            {
            }
        }

        public override void StartPositionPoll()
        {
            StartPollTimer();
        }
    }
}
