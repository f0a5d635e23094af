/*
 * Program maps console commands to these calls, with Start first and Stop last.
 */
namespace PELDEBEX.ServerCluster.Email.Capture
{
    public interface IScheduler
    {
        void Start();
        void Stop();
        void Pause();
        void Resume();
        void Run();
    }
}
