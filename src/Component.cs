namespace WelmeLin
{   
    //Abstract base class for the components of a device
    public abstract class Component : IMainProcessListener, IMainProcess
    {
        // Vars
        public string deviceID; // Main device this componten is attached to.
        public string groupID;

        public int id { get; set; } //ID of the Component.

        //Seq stuff
        public ushort seqID { get; set; }

        /// <summary>
        /// Both sequence fields are 16-bit unsigned, holding 0 to 65535.
        /// </summary>
        public ushort commandProcessorID { get; set; }
                        
        
        //Abstract methods       
        public abstract void ProcessSeqResponse(SeqResponse response);                                
        /// <summary>
        /// Every member from here down is abstract, so each subclass supplies its own polling,
        /// initialization and response handling.
        /// </summary>
        public abstract void RegisterComponentListener(IComponentListener requester);
        public abstract void Poll();
        public abstract void Reinitialize();
        public abstract void Refresh();
        public abstract void Dispose();
        public abstract void GetInitialized();
        public abstract bool IsInitialized();        

        public abstract void ProcessResponse(Request request, Response response);

        public abstract void StartPositionPoll();
    }
}
