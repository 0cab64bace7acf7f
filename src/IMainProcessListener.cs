/*
 * Extends IMainProcess with component registration, polling, reinitialization, refresh, disposal,
 * a GetInitialized call and an initialization-state query.
 */
namespace WelmeLin
{
    public interface IMainProcessListener : IMainProcess
    {
        void RegisterComponentListener(IComponentListener requester);
        void Poll();
        void Reinitialize();
        void Refresh();
        void Dispose();
        void GetInitialized();
        bool IsInitialized();
    }
}
