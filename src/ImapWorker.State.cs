namespace PELDEBEX.ServerCluster.Email.Capture
{
	public partial class ImapWorker
	{
		/// <summary>
		/// States of the worker's state machine.
		/// </summary>
		private enum State
		{
			NotStarted,
			Starting,
			Connecting,
			DownloadingList,
			DownloadingMails,
			Idle,
			RestartingIdle,
			GoingToDownloadList,
			Exception,
			Stopping,
		}

		/// <summary>
		/// Triggers that move the state machine.
		/// </summary>
		private enum Trigger
		{
			Configure,
			GoConnect,
			GoDownloadList,
			GoDownloadMails,
			GoPoll,
			GoIdle,
			NewMail,
			Exception,
			GoStop,
			GoStopped,
		}
	}
}
