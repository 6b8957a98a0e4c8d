using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace WelraRix.Base.Extensions
{
    public static class StringEx
    {
        /// <summary>
        /// The first length characters, or the whole string when it is shorter: "AB123"._Left(2)
        /// is "AB".
        /// </summary>
        public static string _Left(this string value, int length)
        {
            if (value == null || value.Length <= length)
                return value;
            return value.Substring(0, length);
        }
    }

    public static class ObjectEx
    {
        /// <summary>
        /// An independent copy of a [Serializable] object, made by serializing it and reading it
        /// back. Null gives null.
        /// </summary>
        public static T _DeepCopy<T>(T source)
        {
            if (source == null)
                return default(T);
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
