/*
 * A fixed set of system names, used as the first segment of method names. myList stays above the
 * instances because each constructor adds to it and static initializers run in text order. Find
 * returns null on no match.
 */
using System.Collections.Generic;


namespace WelmeLin
{
    public sealed class SystemMap
    {
        private static List<SystemMap> myList = new List<SystemMap>();

        public static readonly SystemMap MYLINK = new SystemMap(0, "mylink");
        public static readonly SystemMap UAI = new SystemMap(1, "sdn");

        public int index { get; private set; }
        public string cmd { get; private set; }

        private SystemMap(int index, string cmd)
        {
            this.index = index;
            this.cmd = cmd;
            myList.Add(this);
        }

        public static SystemMap Find(int index)
        {
            return myList.Find(x => x.index == index);
        }

        public static SystemMap Find(string cmd)
        {
            return myList.Find(x => x.cmd == cmd);
        }
    }
}
