using System;
using System.Text;

namespace Lorrono.API.Filter
{
    /// <summary>
    /// Conversions between names, native charsets and .NET encodings.
    /// </summary>
    internal static class FilterUtil
    {
        /// <summary>
        /// The Charset member of that name, in any case; KVCS_UNKNOWN for null or no match.
        /// </summary>
        internal static Charset GetCharset(String name)
        {
            Charset charset;
            if (name != null && Enum.TryParse<Charset>(name, true, out charset) && Enum.IsDefined(typeof(Charset), charset))
            {
                return charset;
            }
            return Charset.KVCS_UNKNOWN;
        }

        /// <summary>
        /// The DocFormat member of that name; Unknown_Fmt for null or no match.
        /// </summary>
        internal static DocFormat GetDocFormat(String name)
        {
            DocFormat format;
            if (name != null && Enum.TryParse<DocFormat>(name, out format) && Enum.IsDefined(typeof(DocFormat), format))
            {
                return format;
            }
            return DocFormat.Unknown_Fmt;
        }

        /// <summary>
        /// The .NET encoding of a native charset; msbFirst selects big-endian UTF-16. KVCS_UNKNOWN
        /// gives the platform default; a charset with no match gives null.
        /// </summary>
        internal static Encoding KeyviewToDotNetEncoding(Charset charset, bool msbFirst)
        {
            switch (charset)
            {
                case Charset.KVCS_UNKNOWN:
                    return Encoding.Default;
                case Charset.KVCS_UTF8:
                    return new UTF8Encoding(false);
                case Charset.KVCS_UNICODE:
                case Charset.KVCS_UTF16:
                    return new UnicodeEncoding(msbFirst, false);
                default:
                    return null;
            }
        }
    }
}
