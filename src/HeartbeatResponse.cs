/*
 * Response subtype whose result property holds a list of strings.
 */
using System.Collections.Generic;

namespace WelmeLin
{
    public class HeartbeatResponse : Response
    {
        public List<string> result { get; set; }
    }
}
