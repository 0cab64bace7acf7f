using System.Text;

namespace CCI_Library
{
    /// <summary>
    /// One byte a char (ISO-8859-1), as SIMPL strings are.
    /// </summary>
    public static class StringUtil
    {
        public static byte[] toByteArray(string msg)
        {
            return Encoding.Latin1.GetBytes(msg);
        }

        public static string toString(byte[] data)
        {
            return Encoding.Latin1.GetString(data);
        }
    }
}
