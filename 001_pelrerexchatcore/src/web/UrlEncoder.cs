/*
 * Percent-encodes characters of a URL string by table lookup. EncodeUrl replaces control
 * characters, characters from 128 to 255, reserved characters and unsafe characters with a percent
 * sign and two lowercase hex digits; EncodeSafeUrl does the same but lets the unsafe set through.
 * The static helpers build a fresh encoder per call.
 */
using System.Collections.Generic;
using System.Text;

namespace pelrerex.chat.core.web
{
    public class UrlEncoder
    {

        public UrlEncoder()
        {
            // Field initialisers run before this body, so both dictionaries exist here; they serve
            // as sets, and the null values are never read.
            m_reserved_chars.Add('$', null);
            m_reserved_chars.Add('&', null);
            m_reserved_chars.Add('+', null);
            m_reserved_chars.Add(',', null);
            m_reserved_chars.Add('/', null);
            m_reserved_chars.Add(':', null);
            m_reserved_chars.Add(';', null);
            m_reserved_chars.Add('=', null);
            m_reserved_chars.Add('?', null);
            m_reserved_chars.Add('@', null);

            m_unsafe_chars.Add(' ', null);
            m_unsafe_chars.Add('"', null);
            m_unsafe_chars.Add('#', null);
            m_unsafe_chars.Add('%', null);
            m_unsafe_chars.Add('<', null);
            m_unsafe_chars.Add('>', null);
            m_unsafe_chars.Add('[', null);
            m_unsafe_chars.Add('\\', null);
            m_unsafe_chars.Add(']', null);
            m_unsafe_chars.Add('^', null);
            m_unsafe_chars.Add('`', null);
            m_unsafe_chars.Add('{', null);
            m_unsafe_chars.Add('|', null);
            m_unsafe_chars.Add('}', null);
            m_unsafe_chars.Add('~', null);
        }

        private Dictionary<char, object> m_reserved_chars = new Dictionary<char, object>();

        private Dictionary<char, object> m_unsafe_chars = new Dictionary<char, object>();

        public string EncodeUrl(string url) // encodes all
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in url)
            {
                int ic = c;
                // Characters above 255 fall through every test and are copied unchanged, as is
                // 127.
                if ((ic >= 0 && ic <= 31) || (ic >= 128 && ic <= 255))
                {
                    sb.Append(EncodeChar(c));
                    continue;
                }
                // The order of the checks does not change the result, since every matching branch
                // encodes the same way.
                if (m_reserved_chars.ContainsKey(c))
                {
                    sb.Append(EncodeChar(c));
                    continue;
                }
                if (m_unsafe_chars.ContainsKey(c))
                {
                    sb.Append(EncodeChar(c));
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string SEncodeUrl(string url)
        {
            // A new encoder is built each call, so the tables are filled again every time.
            UrlEncoder url_encoder = new UrlEncoder();
            return url_encoder.EncodeUrl(url);
        }

        public string EncodeSafeUrl(string url) // keeps a few split through
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in url)
            {
                int ic = c;
                if ((ic >= 0 && ic <= 31) || (ic >= 128 && ic <= 255))
                {
                    sb.Append(EncodeChar(c));
                    continue;
                }
                if (m_reserved_chars.ContainsKey(c))
                {
                    sb.Append(EncodeChar(c));
                    continue;
                }
                // Unlike EncodeUrl, space, '%', '#' and the other unsafe characters are copied as
                // they are, so an already encoded "%20" survives.
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string SEncodeSafeUrl(string url)
        {
            UrlEncoder url_encoder = new UrlEncoder();
            return url_encoder.EncodeSafeUrl(url);
        }

        private string EncodeChar(char c)
        {
            // Example: ' ' (32) gives "%20", '?' gives "%3f" and 'é' (233) gives "%e9".
            return "%" + ((int)c).ToString("x2");
        }
    }
}
