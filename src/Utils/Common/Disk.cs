using System.IO;

namespace PELDEBEX.Utils.Common
{
    public static class Disk
    {
        /// <summary>
        /// Creates the directory and its parents; one that already exists is left as it is.
        /// </summary>
        public static void SafeCreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
