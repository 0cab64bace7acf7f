/*
 * Defines the parameter objects placed in a request's params list. Each subclass holds one value,
 * which only its constructor sets. When a request is serialized, each parameter appears as an
 * object keyed by its property name, such as targetID or position, and these names match the cmd
 * strings in ParamMap.
 */
using Newtonsoft.Json;

namespace WelmeLin
{
    public class Parameter
    {
        /// <summary>
        /// The base has no members, so a list of it can hold any of the kinds below.
        /// </summary>
        public Parameter() {}
    }

    public class TargetParameter : Parameter
    {
        public string targetID { get; private set; }
        public TargetParameter(string id)
        {
            targetID = id;
        }
    }

    public class GroupParameter : Parameter
    {
        public string groupID { get; private set; }
        public GroupParameter(string id)
        {
            groupID = id;
        }
    }

    public class PositionParameter : Parameter
    {
        /// <summary>
        /// Position, value, num and seq are ushort, which limits them to 0 through 65535.
        /// </summary>
        public ushort position { get; private set; }
        public PositionParameter(ushort position)
        {
            this.position = position;
        }
    }

    public class TypeParameter : Parameter
    {
        public string type { get; private set; }
        public TypeParameter(string type)
        {
            this.type = type;
        }
    }

    public class DirectionParameter : Parameter
    {
        public string direction { get; private set; }
        public DirectionParameter(string direction)
        {
            this.direction = direction;
        }
    }

    public class ValueParameter : Parameter
    {
        public ushort value { get; private set; }
        public ValueParameter(ushort value)
        {
            this.value = value;
        }
    }

    public class NumParameter : Parameter
    {
        public ushort num { get; private set; }
        public NumParameter(ushort num)
        {
            this.num = num;
        }
    }

    public class SeqParameter : Parameter
    {
        public ushort seq { get; private set; }
        public SeqParameter(ushort seq)
        {
            this.seq = seq;
        }
    }
}
