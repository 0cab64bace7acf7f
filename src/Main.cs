/*
 * Callback delegate types for passing unsigned integers, signed 16-bit integers and
 * SimplSharpString values.
 */
using System;
using Crestron.SimplSharp;

namespace WelmeLin
{
    public delegate void IntegerCallback(ushort value);
    public delegate void SignedIntegerCallback(Int16 value);
    public delegate void StringCallback(SimplSharpString msg);
}
