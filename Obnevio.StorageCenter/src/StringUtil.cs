/*
 * Optionally masks the tail of item keys, controlled by static settings shared by the whole
 * process.
 */
using System.Text;

namespace Obnevio.StorageCenter
{
    public static class StringUtil
    {
        public static bool EnableKeyTruncating { get; set; } = false;

        public static int TruncateLocation { get; set; } = 36;

        public static string SafeItemKey(string key)
        {
            if (EnableKeyTruncating)
            {
                if (string.IsNullOrEmpty(key))
                {
                    return key;
                }

                // The length is kept: characters past TruncateLocation become '*'. With 36, a
                // 40-character key keeps its first 36 characters followed by four asterisks.
                if (key.Length > TruncateLocation)
                {
                    var builder = new StringBuilder(key);
                    builder.Remove(TruncateLocation, key.Length - TruncateLocation);
                    for (int i = TruncateLocation; i < key.Length; i++)
                    {
                        builder.Append("*");
                    }

                    return builder.ToString();
                }
            }

            return key;
        }
    }
}
