/*
 * Contract for handing back a request with its response and for starting position polling.
 */
namespace WelmeLin
{
    public interface IMainProcess
    {
        void ProcessResponse(Request request, Response response);
        void StartPositionPoll();
    }
}
