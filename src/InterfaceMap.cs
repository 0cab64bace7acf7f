/*
 * Closed set of index and command pairs. Each instance adds itself to a shared static list as it
 * is built, and the Find overloads search that list by index or by command text.
 */
using System.Collections.Generic;

namespace WelmeLin
{
    public class InterfaceMap
    {
        public int index { get; private set; }
        public string cmd { get; private set; }
        /// <summary>
        /// This must stay declared above the instances because static fields initialize in text
        /// order, and the constructor's Add needs the list to exist.
        /// </summary>
        private static List<InterfaceMap> myList = new List<InterfaceMap>();

        public static readonly InterfaceMap STATUS = new InterfaceMap(0, "status");
        public static readonly InterfaceMap MOVE = new InterfaceMap(1, "move");
        public static readonly InterfaceMap GROUP = new InterfaceMap(2, "group");
        public static readonly InterfaceMap SCENE = new InterfaceMap(3, "scene");
        
        private InterfaceMap(int index, string cmd)
        {
            this.index = index;
            this.cmd = cmd;
            myList.Add(this);
        }

        /// <summary>
        /// Linear search that returns null when no index matches; if indexes repeat, the first one
        /// registered wins.
        /// </summary>
        public static InterfaceMap Find(int index)
        {
            return myList.Find(x => x.index == index);
        }

        public static InterfaceMap Find(string cmd)
        {
            return myList.Find(x => x.cmd == cmd);
        }
    }
}
