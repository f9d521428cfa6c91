/*
 * Computes MD5 digests of byte arrays, streams or UTF-8 strings and returns them raw, in Base64,
 * or in a base32 text using the letters a–z followed by the digits 2–7. A matching decoder turns
 * that text back into bytes. Neither direction writes or expects padding characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    public static class Cryptography
    {
        public static byte[] CalculateMd5Hash(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        public static byte[] CalculateMd5Hash(System.IO.Stream data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        public static byte[] CalculateMd5Hash(string data)
        {
            return CalculateMd5Hash(Encoding.UTF8.GetBytes(data));
        }

        public static string CalculateMd5HashBase64(byte[] data)
        {
            return Convert.ToBase64String(CalculateMd5Hash(data));
        }

        public static string CalculateMd5HashBase64(string data)
        {
            return Convert.ToBase64String(CalculateMd5Hash(data));
        }

        public static string CalculateMd5HashBase64(System.IO.Stream data)
        {
            return Convert.ToBase64String(CalculateMd5Hash(data));
        }

        public static string CalculateMd5HashBase32(string input)
        {
            return Base32Encode(CalculateMd5Hash(input));
        }

        /// <summary>
        /// Emits five bits per character, carrying leftover bits from one byte into the next. A
        /// 16-byte MD5 digest holds 128 bits and becomes 26 characters, the last one partly filled.
        /// The builder capacity is a bound: 16 bytes reserve 32 characters.
        /// </summary>
        public static string Base32Encode(byte[] data, bool lowerCase = true)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            char a = lowerCase ? 'a' : 'A';
            int bitsData = 0;
            int bitsEncoded = 0;
            int rightShift = 5;
            var result = new StringBuilder(((data.Length + 4) / 5) * 8);
            for (int i = 0; i < data.Length; i++)
            {
                byte v = data[i];
                // rightShift tracks how many high bits of the current byte the next character
                // still needs. A value below 4 means one byte also yields a whole middle
                // character.
                bitsEncoded = (byte)(bitsEncoded | v >> (8 - rightShift));
                // Values 0–25 map to letters. Values 26–31 get 24 added, which gives the character
                // codes 50–55, the digits '2' to '7'.
                result.Append((char)(bitsEncoded + (bitsEncoded >= 26 ? 24 : a)));
                bitsData++;
                if (rightShift < 4)
                {
                    bitsData++;
                    var middle = (byte)(v >> (3 - rightShift) & 31);
                    rightShift += 5;
                    result.Append((char)(middle + (middle >= 26 ? 24 : a)));
                }
                bitsEncoded = (byte)(v << (rightShift -= 3) & 31);
            }
            // bitsData counts the characters written. A final character holding the remaining bits
            // is added unless that count is a multiple of 8.
            if ((bitsData & 7) != 0)
            {
                result.Append((char)(bitsEncoded + (byte)((bitsEncoded >= 26) ? 24 : a)));
            }

            return result.ToString();
        }

        /// <summary>
        /// Accepts letters in either case plus the digits 2–7 and rejects anything else with the
        /// position of the bad character. The output length is floor(chars × 5 / 8), so 26
        /// characters decode to 16 bytes.
        /// </summary>
        public static byte[] Base32Decode(string encoded)
        {
            int resultSize = ((encoded.Length * 5) >> 3);
            int bitsData = 0;
            int rightShift = 8;
            int result = 0;
            byte[] data = new byte[resultSize];
            for (int i = 0; i < encoded.Length; i++)
            {
                int currentChar;
                char ch = encoded[i];
                if (ch >= 'a' && ch <= 'z')
                    currentChar = ch - 'a';
                else if (encoded[i] >= '2' && encoded[i] <= '7')
                    currentChar = ch + 26 - '2';
                else if (encoded[i] >= 'A' && encoded[i] <= 'Z')
                    currentChar = ch - 'A';
                else
                    throw new ArgumentOutOfRangeException(nameof(encoded), encoded, $"Invalid character at position {i}");
                // While the pending byte still has more than five free bits, the character's five
                // bits are shifted into it and no byte is finished yet.
                if (rightShift > 5)
                {
                    result |= (byte)(currentChar << (rightShift -= 5));
                    continue;
                }
                data[bitsData++] = (byte)(result | (byte)(currentChar >> 5 - rightShift));
                result = (byte)(currentChar << (rightShift += 3));
            }
            // When the loop has not filled every output byte, the partly built byte is stored in
            // the last slot.
            if (bitsData != resultSize)
            {
                data[bitsData] = (byte)result;
            }
            return data;
        }
    }
}
