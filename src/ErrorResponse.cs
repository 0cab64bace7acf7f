/*
 * Response subtype that carries a numeric error code in its error property.
 */
namespace WelmeLin
{
    public class ErrorResponse : Response
    {
        public int error { get; set; }
    }
}
