/*
 * A Response whose result string EndpointComponent parses as a position.
 */
namespace WelmeLin
{
    public class StandardResponse : Response
    {
        // Parameters
        public string result { get; set; }
    }
}
