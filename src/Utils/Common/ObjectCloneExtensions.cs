using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace PELDEBEX.Utils.Common
{
    public static class ObjectCloneExtensions
    {
        /// <summary>
        /// Deep copy of a [Serializable] object, made by serializing it and reading it back.
        /// </summary>
        public static T Clone<T>(this T source)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
