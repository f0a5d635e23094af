/*
 * The protocols an incoming server can use.
 */
namespace PELDEBEX.ServerCluster.Module
{
    public enum MailProtocol
    {
        IMAP,
        POP3,
    }
}
