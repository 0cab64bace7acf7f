using System.Collections.Generic;

namespace CCI_Library
{
    /// <summary>
    /// A growable run of bytes. Ranges are given as start and end, end not included.
    /// </summary>
    public class ByteBuffer
    {
        private List<byte> data;

        public ByteBuffer()
        {
            data = new List<byte>();
        }

        public void Append(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
                this.data.Add(data[i]);
        }

        public int Length()
        {
            return data.Count;
        }

        /// <summary>
        /// Returns -1 when the byte is absent.
        /// </summary>
        public int IndexOf(byte value)
        {
            return data.IndexOf(value);
        }

        public ByteBuffer SubByteBuffer(int start, int end)
        {
            ByteBuffer sub = new ByteBuffer();
            sub.data = data.GetRange(start, end - start);
            return sub;
        }

        public byte ByteAt(int index)
        {
            return data[index];
        }

        public void SetByteAt(int index, byte value)
        {
            data[index] = value;
        }

        public byte[] ToArray()
        {
            return data.ToArray();
        }

        public void Delete(int start, int end)
        {
            data.RemoveRange(start, end - start);
        }

        public void DeleteAll(byte value)
        {
            data.RemoveAll(x => x == value);
        }

        /// <summary>
        /// True when the bytes, read as text, contain msg.
        /// </summary>
        public bool Contains(string msg)
        {
            return StringUtil.toString(ToArray()).Contains(msg);
        }

        public void Clear()
        {
            data.Clear();
        }
    }
}
