/*
 * Defines a closed set of method entries, each pairing an integer index with a command string, and
 * lets callers look up an entry by either key. Each entry adds itself to a shared static list as
 * it is built, and both lookups scan that list.
 */
using System.Collections.Generic;

namespace WelmeLin
{
    public sealed class MethodMap
    {  
        //a private List<T> object
        private static List<MethodMap> myList = new List<MethodMap>();

        //===============predefined Method IDs===============
        public static readonly MethodMap PING = new MethodMap(0, "ping");        
        public static readonly MethodMap PING_COUNT = new MethodMap(1, "ping.count");
        public static readonly MethodMap PING_REQ = new MethodMap(2, "ping.req");

        public static readonly MethodMap INFO = new MethodMap(3, "info");

        //Move Cover methods     
        public static readonly MethodMap POSITION = new MethodMap(4, "position");
        public static readonly MethodMap END_LIMIT = new MethodMap(5, "endlimit");
        public static readonly MethodMap STOP = new MethodMap(6, "stop");
        public static readonly MethodMap UP = new MethodMap(7, "up");
        public static readonly MethodMap DOWN = new MethodMap(8, "down");
        public static readonly MethodMap TO = new MethodMap(9, "to");
        public static readonly MethodMap RELATIVE = new MethodMap(10, "relative");

        // Louver
        public static readonly MethodMap TILT_UP = new MethodMap(11, "tiltup");
        public static readonly MethodMap TILT_DN = new MethodMap(12, "tiltdown");

        // Select device in group
        public static readonly MethodMap NEXT = new MethodMap(13, "ip.next");
        public static readonly MethodMap PREV = new MethodMap(14, "ip.prev");
        public static readonly MethodMap IP = new MethodMap(15, "ip");

        // Parameter access
        public static readonly MethodMap GET = new MethodMap(16, "get");
        public static readonly MethodMap SET = new MethodMap(17, "set");

        // Group
        public static readonly MethodMap MEMBERS = new MethodMap(18, "members");

        //Create and Run scenes
        public static readonly MethodMap RUN = new MethodMap(19, "run");

        public static readonly MethodMap LIST = new MethodMap(20, "list");

        /// <summary>
        /// Private, so no entries exist beyond the fields above. The Add below needs myList to be
        /// initialized already. That holds because static initializers run in textual order and
        /// myList is declared before every entry field.
        /// </summary>
        private MethodMap(int index, string cmd)
        {
            this.index = index;
            this.cmd = cmd;
       
            myList.Add(this);
        }// constructor

        public int index { get; private set; }

        public string cmd { get; private set; }

        public int id { get; private set; }

        public static MethodMap Find(int index)
        {
            // A linear scan that returns the first entry whose index matches, or null when none
            // does; for example Find(9) gives TO and Find(21) gives null.
            return myList.Find(x => x.index == index);
        }

        public static MethodMap Find(string cmd)
        {
            // String == is ordinal and case-sensitive, so "ping" finds PING while "Ping" finds
            // nothing and returns null.
            return myList.Find(x => x.cmd == cmd);
        }
    }
}
