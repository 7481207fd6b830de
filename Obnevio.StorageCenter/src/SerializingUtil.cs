/*
 * Wraps BinaryFormatter for cell values: serialization is done here, while deserialization is
 * handed to SerializationWrapper, which limits the types it will bind. Null input serializes to
 * null, and null or empty input deserializes to default.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Obnevio.StorageCenter
{
    public class SerializingUtil
    {
        /// <summary>
        /// Binary serialization wrapper and null-check.
        /// </summary>
        public static byte[] Serialize<T>(T obj)
        {
            if (obj == null)
            {
                return null;
            }

            var ser = new BinaryFormatter();

            using (var memStream = new MemoryStream())
            {
                ser.Serialize(memStream, obj);
                // ToArray copies the written bytes out before the using block disposes the stream.
                return memStream.ToArray();
            }
        }
        /// <summary>
        /// Binary serialization wrapper for object that returns a <see cref="MemoryStream"/>.
        /// </summary>
        public static MemoryStream SerializeToMemory<T>(T obj)
        {
            if (obj == null)
            {
                return null;
            }

            var ser = new BinaryFormatter();

            var memStream = new MemoryStream();
            ser.Serialize(memStream, obj);
            // Rewound so the caller reads from the start; the stream is not disposed here, so the
            // caller owns it.
            memStream.Position = 0;
            return memStream;
        }
        /// <summary>
        /// Binary de-serialization wrapper and null-check.
        /// </summary>
        public static T Deserialize<T>(byte[] param)
        {
            // Screened here as well as in SerializationWrapper, so a null or empty array never
            // reaches the formatter.
            if (param == null || param.Length == 0)
            {
                return default;
            }

            return SerializationWrapper.Deserialize<T>(param);
        }
        /// <summary>
        /// Binary de-serialization wrapper and null-check.
        /// </summary>
        public static T Deserialize<T>(Stream stream)
        {
            // Only null is screened; an empty stream is passed on to the formatter.
            if (stream == null)
            {
                return default;
            }

            return SerializationWrapper.Deserialize<T>(stream);
        }
    }
}
