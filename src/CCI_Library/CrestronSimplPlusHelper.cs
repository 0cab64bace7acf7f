namespace CCI_Library
{
    /// <summary>
    /// SIMPL+ passes digital signals as ushort: 1 is true and 0 false.
    /// </summary>
    public static class CrestronSimplPlusHelper
    {
        public static ushort ToCrestronBool(bool state)
        {
            return (ushort)(state ? 1 : 0);
        }

        /// <summary>
        /// Any non-zero value is true.
        /// </summary>
        public static bool FromCrestronBool(this ushort state)
        {
            return state != 0;
        }
    }
}
