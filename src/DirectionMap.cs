/*
 * A fixed set of directions, each with an index and the text sent in a DirectionParameter. Find
 * returns null when nothing matches.
 */
namespace WelmeLin
{
    using System.Collections.Generic;

    public sealed class DirectionMap
    {
        /// <summary>
        /// This list is declared before UP and DOWN because static initializers run in text order;
        /// their constructors add to it.
        /// </summary>
        private static List<DirectionMap> myList = new List<DirectionMap>();

        public static readonly DirectionMap UP = new DirectionMap(0, "up");
        public static readonly DirectionMap DOWN = new DirectionMap(1, "down");

        public int index { get; private set; }
        public string cmd { get; private set; }

        private DirectionMap(int index, string cmd)
        {
            this.index = index;
            this.cmd = cmd;
            myList.Add(this);
        }

        public static DirectionMap Find(int index)
        {
            return myList.Find(x => x.index == index);
        }

        public static DirectionMap Find(string cmd)
        {
            return myList.Find(x => x.cmd == cmd);
        }
    }
}
