/*
 * One mail folder of an account, named by its path.
 */
namespace PELDEBEX.ServerCluster.Module
{
    public class ImapFolder
    {
        public string Path { get; set; }
    }
}
