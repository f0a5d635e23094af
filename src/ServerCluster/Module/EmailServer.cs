/*
 * Where an incoming mail server is reached: its protocol, host name, port and SSL mode.
 */
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Module
{
    public class EmailServer
    {
        public MailProtocol Protocol { get; set; }
        public string Name { get; set; }
        public int Port { get; set; }
        public SslStartupMode SslMode { get; set; }
    }
}
