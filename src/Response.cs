using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Schema;
using Newtonsoft.Json.Linq;

namespace WelmeLin
{
    /* 
     * Since the several types of devices have a vary level of feedback,
     * this class is build to be as much generic as possible. 
     * This class returns a JSON of the response
     */
    public class Response
    {
        public int id { get; set;}

        public override string ToString()
        {
            // Serializes the runtime type, so subclass properties appear too; a plain Response
            // with id 5 gives {"id":5}.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }
}
