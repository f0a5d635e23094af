/*
 * Reads typed values from a name-value collection, parsing again on every property access.
 */
using System.Collections.Specialized;
using System.Globalization;

namespace PELDEBEX.ServerCluster.Server.Config
{
    /// <summary>
    /// Reads the settings of the same names from the program's appSettings (App.config).
    /// </summary>
    public class LocalAppSettingsDao : ILocalAppSettingsDao
    {
        private readonly NameValueCollection m_settings;

        public LocalAppSettingsDao(NameValueCollection settings)
        {
            m_settings = settings;
        }

        /// <summary>
        /// A missing key throws ArgumentNullException, and a value that is not a number throws
        /// FormatException; for example, "4" gives 4.
        /// </summary>
        public int MaxInboxEmailCaptureWorker => int.Parse(m_settings["MaxInboxEmailCaptureWorker"], CultureInfo.InvariantCulture);
        public int MaxOtherEmailCaptureWorker => int.Parse(m_settings["MaxOtherEmailCaptureWorker"], CultureInfo.InvariantCulture);
        /// <summary>
        /// bool.Parse accepts "true" or "false" in any case.
        /// </summary>
        public bool DownloadEmailFromServer => bool.Parse(m_settings["DownloadEmailFromServer"]);
    }
}
