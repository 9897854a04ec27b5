using System.Text;

namespace LorriVo.Common.Helpers
{
    public static class HashHelper
    {
        /// <summary>Lower-case hexadecimal digits, two a byte; an empty string for null.</summary>
        public static string ByteToHexString(byte[]? bytes)
        {
            if (bytes is null)
                return string.Empty;
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }
    }
}
