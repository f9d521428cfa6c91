/*
 * MD5 digests rendered as lowercase hex, Base64 or lowercase Base32, plus a Base32 codec using the
 * A–Z, 2–7 alphabet without padding. Strings are hashed as UTF-8. The Base32 form gives the
 * container name segments in BlobContainerUtilities.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenvaNor.Providers.Azure.Helpers
{
    public static class Cryptography
    {
        /// <summary>
        /// 16 digest bytes, each written as two lowercase hex digits, give a 32-character string.
        /// </summary>
        public static string CalculateMd5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                var hash = md5.ComputeHash(inputBytes);

                var sb = new StringBuilder();
                foreach (var t in hash)
                {
                    sb.Append(t.ToString("x2"));
                }
                return sb.ToString();
            }
        }
        
        public static string CalculateMd5Hash(byte[] input)
        {
            using (var md5 = MD5.Create())
            {
                var inputBytes = input;
                var hash = md5.ComputeHash(inputBytes);

                var sb = new StringBuilder();
                foreach (var t in hash)
                {
                    sb.Append(t.ToString("x2"));
                }
                return sb.ToString();
            }
        }
        
        /// <summary>
        /// Hashes from the stream's current position to its end.
        /// </summary>
        public static string CalculateMd5Hash(Stream input)
        {
            using (var md5 = MD5.Create())
            {
                var inputBytes = md5.ComputeHash(input);

                var sb = new StringBuilder();
                foreach (var t in inputBytes)
                {
                    sb.Append(t.ToString("x2"));
                }
                return sb.ToString();
            }
        }
        
        /// <summary>
        /// TransformBlock followed by an empty TransformFinalBlock yields the same digest as
        /// ComputeHash. The 16 bytes Base64-encode to 24 characters ending in "==".
        /// </summary>
        public static string CalculateMd5HashBase64(string data)
        {
            // Use input string to calculate MD5 hash
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.UTF8.GetBytes(data);
            md5.TransformBlock(inputBytes, 0, inputBytes.Length, null, 0);
            md5.TransformFinalBlock(new byte[0], 0, 0);
            return Convert.ToBase64String(md5.Hash);
        }
        
        public static string CalculateMd5HashBase64(this byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                md5.TransformBlock(data, 0, data.Length, null, 0);
                md5.TransformFinalBlock(new byte[0], 0, 0);
                return Convert.ToBase64String(md5.Hash);
            }
        }

        public static string CalculateMd5HashBase64(this Stream data)
        {
            using (MD5 md5 = MD5.Create())
            {
                var value = md5.ComputeHash(data);
                return Convert.ToBase64String(value);
            }
        }
        
        public static string CalculateMd5HashBase32(string input)
        {
            using (var md5 = MD5.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                var hash = md5.ComputeHash(inputBytes);

                return Base32Encode(hash);
            }
        }
        
        static readonly Regex base32ValidCheck = new Regex("^[A-Z2-7]*$", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Packs the bits into 5-bit groups, most significant first. Values 0–25 map to 'A'+v (65),
        /// and 26–31 map to v+24, which is '2'–'7'. No '=' padding is added.
        /// </summary>
        public static string Base32Encode(byte[] data, bool lowerCase = true)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // numBytes counts characters emitted, and shift tracks how many bits of the next byte
            // are still needed to finish the current group.
            int numBytes = 0;
            int prevValue = 0;
            int shift = 5;
            var result = new StringBuilder(((data.Length + 4) / 5) * 8);
            for (int i = 0; i < data.Length; i++)
            {
                result.Append((char)((prevValue = (byte)(prevValue | data[i] >> (8 - shift))) + (prevValue < 26 ? 65 : (byte)24))); 
                numBytes++;
                // When fewer than 4 bits remain after the first group from this byte, the byte
                // holds a second full 5-bit group. Every 5 input bytes thus yield exactly 8
                // characters, with shift back at 5.
                if (shift < 4)
                {
                    numBytes++;
                    result.Append((char)((byte)(data[i] >> (3 - shift) & 31) + ((byte)(data[i] >> (8 - (shift += 5)) & 31) < 26 ? 65 : (byte)24)));
                }
                prevValue = (byte)(data[i] << (shift -= 3) & 31);
            }

            // A leftover partial group is flushed only when the character count is not a multiple
            // of 8. For a 16-byte MD5, 15 bytes give 24 characters and the last byte gives 1 more
            // plus this flushed one, 26 in all.
            if ((numBytes & 7) > 0)
            {
                result.Append((char)(prevValue + (prevValue < 26 ? 65 : (byte)24)));
            }
            var s = result.ToString();
            if (lowerCase)
            {
                s = s.ToLowerInvariant();
            }
            return s;
        }

        /// <summary>
        /// With lowerCase set, input is upper-cased first, and then only A–Z and 2–7 are accepted,
        /// so padding characters are rejected.
        /// </summary>
        public static byte[] Base32Decode(string data, bool lowerCase = true)
        {
            if (lowerCase)
            {
                data = data.ToUpperInvariant();
            }

            if (!base32ValidCheck.IsMatch(data))
            {
                throw new Exception("invalid base 32 string");
            }

            // Output length is floor(chars*5/8); for 26 characters that is 16 bytes, and the
            // trailing 2 bits are dropped.
            int size = (data.Length * 5) >> 3;
            int prevValue = 0;
            int shift = 8;
            int x = 0;
            var result = new byte[size];
            for (int i = 0; i < data.Length; i++)
            {
                int value = data[i] < '[' && data[i] > '@' ? data[i] - 65 : data[i] - 24;
                // shift counts bits still free in the byte being built. With more than 5 free, the
                // whole value fits; otherwise the byte is completed, and the value's remaining low
                // bits start the next one.
                if (shift > 5)
                {
                    prevValue = (byte)(prevValue | value << (shift -= 5));
                }
                else
                {
                    result[x++] = (byte)(prevValue | value >> (5 - shift));
                    prevValue = (byte)(value << (shift += 3));
                }
            }
            if (x != size)
            {
                result[x] = (byte)prevValue;
            }
            return result;
        }
    }
}
