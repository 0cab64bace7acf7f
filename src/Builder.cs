/*
 * Builds Request objects for the device protocol. GetMethod joins the system, interface and method
 * cmd strings into a dotted name, and GetParameter wraps each value in the Parameter subclass for
 * its key. Both GetRequest overloads put the destination parameter first; the longer one then
 * appends the caller's parameters in their original order.
 */
using System.Collections.Generic;


namespace WelmeLin
{
    public static class Builder
    {
        /// <summary>
        /// The system comes first, so any name built with SystemMap.UAI starts with "sdn.".
        /// </summary>
        public static string GetMethod(SystemMap system, InterfaceMap @interface, MethodMap method)
        {
            return string.Format("{0}.{1}.{2}", system.cmd, @interface.cmd, method.cmd);
        }

        /// <summary>
        /// The value must be boxed as exactly the type cast for its key. A boxed int passed for
        /// POSITION throws InvalidCastException when unboxed. Any key not listed falls through to
        /// null.
        /// </summary>
        public static Parameter GetParameter(ParamMap key, object value)
        {
            if (key == ParamMap.TARGET)
                return new TargetParameter((string)value);
            else if (key == ParamMap.GROUP)
                return new GroupParameter((string)value);
            else if (key == ParamMap.POSITION)
                return new PositionParameter((ushort)value);
            else if (key == ParamMap.TYPE)
                return new TypeParameter((string)value);
            else if (key == ParamMap.VALUE)
                return new ValueParameter((ushort)value);
            else if (key == ParamMap.DIRECTION)
                return new DirectionParameter((string)value);
            else if (key == ParamMap.NUM)
                return new NumParameter((ushort)value);
            else if (key == ParamMap.SEQ)
                return new SeqParameter((ushort)value);

            return null;
        }

        public static Request GetRequest(IMainProcess requester, ParamMap destinationType, string destinationID, SystemMap system, InterfaceMap @interface, MethodMap method)
        {
            List<Parameter> @params = new List<Parameter>();

            string method_call = GetMethod(system, @interface, method);
            // Because destinationID is a string, destinationType must be a string-valued key
            // (TARGET, GROUP, TYPE or DIRECTION) or the unboxing cast throws.
            Parameter destinationInfo = GetParameter(destinationType, destinationID);
            @params.Add(destinationInfo);

            return new Request(requester, method_call, @params);
        }

        public static Request GetRequest(IMainProcess requester, ParamMap destinationType, string destinationID, SystemMap system, InterfaceMap @interface, MethodMap method, List<Parameter> @params)
        {
            List<Parameter> @params_full = new List<Parameter>();

            string method_call = GetMethod(system, @interface, method);
            Parameter destinationInfo = GetParameter(destinationType, destinationID);
            @params_full.Add(destinationInfo);

            foreach (Parameter param in @params)
                @params_full.Add(param);

            return new Request(requester, method_call, @params_full);
        }
    }
}
