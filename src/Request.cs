/*
 * Represents one outgoing JSON request made of a method name, its parameter list and a numeric id,
 * which ToString serializes for sending.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace WelmeLin
{
	public class Request
	{
        private static UInt16 idCounter = 0;

        private static void IncrementIdCounter()
        {
            // The counter is raised before use, so the first id is 1. After 65535 it wraps to 0,
            // which makes 0 a possible id.
            if (idCounter == UInt16.MaxValue) idCounter = 0;
            else idCounter++;
        }

        /// <summary>
        /// Left out of the JSON, the sender only routes the reply back.
        /// </summary>
        [JsonIgnore]
        public IMainProcess sender { get; private set; }
        public string method { get; private set; }
        public List<Parameter> @params { get; private set; }
        public uint id { get; private set; }

		public Request(IMainProcess sender, string method, List<Parameter> @params)
		{
            IncrementIdCounter();
            this.sender = sender;
			this.method = method;
			this.@params = @params;
            this.id = idCounter;
		}

        public override string ToString()
        {
            return (JsonConvert.SerializeObject(this));
        }
	}
}
