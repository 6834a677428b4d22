// Stand-in for the maker's shared library (LumosLIB): deep copies through serialization.
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace LumosLIB.Tools
{
    public static class ObjectCopier
    {
        /// <summary>
        /// A deep copy of a serializable object (non-serialized fields and event subscribers are
        /// not copied).
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (ReferenceEquals(source, null)) return default(T);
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
