/*
 * Converts between hash bytes and lowercase hex text and orders hash byte arrays. HashToString and
 * DataToHashString write two hex digits per byte, StringToHash reads them back, and CompareHash
 * gives a total order with null first.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace pelrerex.chat.core.security
{
    public class Hasher
    {
        public static string DataToHashString(HashAlgorithm algorithm, byte[] data)
        {
            byte[] hash = algorithm.ComputeHash(data);
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static string HashToString(byte[] data_hash)
        {
            // A null hash gives an empty string, so callers that join hashes simply skip it.
            if (data_hash == null)
                return String.Empty;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data_hash.Length; i++)
            {
                sb.Append(data_hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static byte[] StringToHash(string str_hash)
        {
            if (str_hash == null)
                return null;
            int len = str_hash.Length;
            // An odd trailing character is dropped: "abc" is read as "ab", and fewer than two
            // characters gives null.
            len -= len % 2;
            if (len < 1) return null;
            try
            {
                int size = len / 2;
                byte[] ret = new byte[size];

                int i = 0, b = 0;
                while (i < len)
                {
                    char c1 = str_hash[i], c2 = str_hash[i + 1];

                    byte b1, b2;

                    // Anything that is not a decimal digit is read as a lowercase letter counted
                    // from 'a' as ten.
                    if (c1 >= '0' && c1 <= '9')
                        b1 = (byte)(c1 - '0');
                    else
                        b1 = (byte)((c1 - 'a') + 10);

                    if (c2 >= '0' && c2 <= '9')
                        b2 = (byte)(c2 - '0');
                    else
                        b2 = (byte)((c2 - 'a') + 10);

                    // Example: "1f" gives b1 = 1 and b2 = 15, so the byte is (1 << 4) | 15 = 31.
                    ret[b] = (byte)((b1 << 4) | ((b2) % 16));
                    i += 2;
                    b++;
                }
                return ret;
            }
            catch
            {
                return null;
            }
        }

        public static Int32 CompareHash(byte[] hash1, byte[] hash2)
        {
            if (hash1 == hash2) // both are null or ref equal
                return 0;

            if (hash1 == null)
                return -1;

            if (hash2 == null)
                return 1;

            // Lengths are compared before bytes, so any shorter hash orders first; equal lengths
            // then compare byte by byte from the start, and the first differing byte decides.
            if (hash1.Length < hash2.Length)
                return -1;

            if (hash2.Length < hash1.Length)
                return 1;

            for (int i = 0; i < hash1.Length; i++)
            {
                if (hash1[i] < hash2[i])
                    return -1;
                if (hash2[i] < hash1[i])
                    return 1;
            }
            return 0;
        }
    }
}
