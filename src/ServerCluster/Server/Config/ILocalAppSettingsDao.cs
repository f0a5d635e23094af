/*
 * Settings from the local app configuration: the worker limits and the download switch.
 */
namespace PELDEBEX.ServerCluster.Server.Config
{
    public interface ILocalAppSettingsDao
    {
        int MaxInboxEmailCaptureWorker { get; }
        int MaxOtherEmailCaptureWorker { get; }
        bool DownloadEmailFromServer { get; }
    }
}
