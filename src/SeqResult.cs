/*
 * Data holder that pairs a sequence number and a position with an eot flag.
 */
namespace WelmeLin
{
    public class SeqResult
    {
        public ushort seq { get; set; }
        public ushort position { get; set; }
        public bool eot { get; set; }
    }
}
