namespace PELDEBEX.ServerCluster.Email.Capture
{
    public enum DownloadStatus
    {
        NotDownloaded,
        HeaderDownloaded,
        Downloaded,
        /// <summary>
        /// Gone from the server, deleted there by the worker or by someone else.
        /// </summary>
        Deleted,
    }
}
