using CCI_Library;
using System.Collections.Generic;

namespace WelmeLin
{
	/// <summary>
	/// Closed set of value types. Each instance registers itself through the private constructor,
	/// so only the constants below exist.
	/// </summary>
	public sealed class TypeMap
	{
        /// <summary>
        /// Must stay declared above the constants. Static fields initialize in textual order, and
        /// the constructors add to this list.
        /// </summary>
        private static List<TypeMap> myList = new List<TypeMap>();
        public int index { get; private set; }
        public string cmd { get; private set; }

        private TypeMap(int index, string cmd)
		{
            this.index = index;
            this.cmd = cmd;
            TypeMap.myList.Add(this);
		}

        /// <summary>
        /// Finds and returns  the map for the given index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static TypeMap Find(int index)
        {
            return myList.Find(x => x.index == index);
        }

        /// <summary>
        /// Finds and returns  the map for the given cmd
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static TypeMap Find(string cmd)
        {
            return myList.Find(x => x.cmd == cmd);
        }

        public static readonly TypeMap PERCENT = new TypeMap(0, "percent");
        public static readonly TypeMap PULSE = new TypeMap(1, "pulse");
        public static readonly TypeMap PERCENT_INVERT = new TypeMap(2, "percentinvert");
        public static readonly TypeMap MS = new TypeMap(3, "ms");
        public static readonly TypeMap PULSES = new TypeMap(4, "pulses");
    }

    /// <summary>
    /// Parameter names as they appear in requests. This class follows the same self-registering
    /// pattern as TypeMap.
    /// </summary>
    public class ParamMap
    {
        /// <summary>
        /// Must stay above the constants for the same initialization-order reason as
        /// TypeMap.myList.
        /// </summary>
        private static List<ParamMap> myList = new List<ParamMap>();
        public int index { get; private set; }
        public string cmd { get; private set; }

        private ParamMap(int index, string cmd)
		{
            this.index = index;
            this.cmd = cmd;
            ParamMap.myList.Add(this);
		}

        /// <summary>
        /// Finds and returns  the map for the given index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static ParamMap Find(int index)
        {
            return myList.Find(x => x.index == index);
        }

        /// <summary>
        /// Finds and returns  the map for the given cmd
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static ParamMap Find(string cmd)
        {
            return myList.Find(x => x.cmd == cmd);
        }

        /// <summary>
        /// These cmd strings equal the property names of the matching Parameter subclasses, which
        /// become the JSON keys when serialized.
        /// </summary>
        public static readonly ParamMap TARGET = new ParamMap(0, "targetID");
        public static readonly ParamMap GROUP = new ParamMap(1, "groupID");
        public static readonly ParamMap POSITION = new ParamMap(2, "position");
        public static readonly ParamMap TYPE = new ParamMap(3, "type");
        public static readonly ParamMap VALUE = new ParamMap(4, "value");
        public static readonly ParamMap DIRECTION = new ParamMap(5, "direction");
        public static readonly ParamMap NUM = new ParamMap(6, "num");
        public static readonly ParamMap SEQ = new ParamMap(7, "seq");
    }
}
