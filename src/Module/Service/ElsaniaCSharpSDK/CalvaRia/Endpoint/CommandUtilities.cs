using System.Text;

namespace CalvaRia.Endpoint
{
    internal static class CommandUtilities
    {
        internal static string Encode(byte[] b)
        {
            return System.Convert.ToBase64String(b);
        }

        /// <summary>
        /// Throws FormatException when the text is not valid Base64.
        /// </summary>
        internal static byte[] Decode(string s)
        {
            return System.Convert.FromBase64String(ConvertUtf8(s));
        }

        /// <summary>
        /// Encodes the string in the system default encoding and reads those bytes back as UTF-8.
        /// Returns the input unchanged when the default is already UTF-8.
        /// </summary>
        internal static string ConvertUtf8(string s)
        {
            // If the current encoding is utf-8 then return string.
            if(Encoding.Default.Equals(Encoding.UTF8)) return s;

            // Convert string into byte[] using current encoding.
            byte[] utf8Bytes = Encoding.Default.GetBytes(s);

            // Convert byte[] into string using utf-8 encoding.
            s = Encoding.UTF8.GetString(utf8Bytes);

            return s;
        }
    }
}
