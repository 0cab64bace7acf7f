/*
 * A Response holding a method name and a SeqResult, whose position EndpointComponent reads.
 */
namespace WelmeLin
{
    public class SeqResponse : Response
    {
        // Parameters
        public string method { get; set; }
        public SeqResult @params { get; set; }
    }
}
