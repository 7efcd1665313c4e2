using System;
using System.Text;

namespace quaviRel
{
    /// <summary>
    /// The service's helpers. Inside namespace quaviRel the name Helper finds this class before
    /// priteZaCommon.Helper, so it derives from that one to keep its members reachable here, and
    /// adds the encoding of the identity file's lines.
    /// </summary>
    public abstract class Helper : priteZaCommon.Helper
    {
        /// <summary>
        /// Encodes a line of identity.txt (Base64 of its UTF-8 bytes); UnFormString reverses it.
        /// Null is treated as empty.
        /// </summary>
        public static string FormString(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Decodes a line that FormString made. Throws FormatException on anything else.
        /// </summary>
        public static string UnFormString(string formed)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(formed));
        }
    }
}
