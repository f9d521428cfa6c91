using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace Lannoto.Common.Utils.Masking
{
    public static class MaskingHelper
    {
        /// <summary>
        ///  Generates and returns a secure password
        /// </summary>
        /// <param name="passwordLength">Length of the generated password</param>
        /// <returns>Generated password</returns>
        /// <exception cref="ArgumentException" />
        public static string GenerateSecurePassword(int passwordLength)
        {
            if (passwordLength <= 0)
            {
                throw new ArgumentException("Zero-length password invalid", nameof(passwordLength));
            }

            // The result is Base64 of passwordLength random bytes, so it is about 4/3 as long. For
            // example, 12 bytes give 16 characters.
            var token = new byte[passwordLength];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                //fill the array with a random value.
                rngCsp.GetBytes(token, 0, passwordLength);
            }
            return Convert.ToBase64String(token);
        }

        /// <summary>
        ///  Replaces all chars in a string with asterisk (*), except the first given number of chars
        /// </summary>
        /// <param name="plainString">String that needs to be obfuscated</param>
        /// <param name="numberOfFirstCharacters">Optional number of leading chars to keep visible</param>
        /// <returns>Obfuscated string</returns>
        public static string MaskExceptFirstCharacters(string plainString, Int32 numberOfFirstCharacters = 0)
        {
            // Any exception gives "***" instead of propagating to the logging caller.
            var maskedString = "";
            try
            {
                // Null or empty String
                if (String.IsNullOrEmpty(plainString))
                    return plainString;

                // Undefined or invalid number of chars
                if (numberOfFirstCharacters <= 0 || numberOfFirstCharacters > plainString.Length)
                    return new Regex(@"\S").Replace(plainString, "*");

                var hashed = plainString.Substring(0, numberOfFirstCharacters);
                var nonhashed = "";
                nonhashed = plainString.Substring(numberOfFirstCharacters);

                nonhashed = new Regex(@"\S").Replace(nonhashed, "*");
                maskedString = String.Concat(hashed, nonhashed);
            }
            catch (Exception)
            {
                maskedString = "***";
            }
            return maskedString;
        }

        /// <summary>
        /// Replaces all chars in a string with asterisk (*), by keeping every 2nd character (2 visible, 2 hidden)
        /// </summary>
        /// <param name="plainString">String that needs to be obfuscated</param>
        /// <returns>Obfuscated string</returns>
        public static string MaskEveryTwoCharacters(string plainString)
        {
            var maskedString = "";
            try
            {
                // Null or empty String
                if (String.IsNullOrEmpty(plainString))
                    return plainString;

                StringBuilder sb = new StringBuilder(plainString);

                // The flag flips after every two characters, so "abcdefgh" becomes "ab**ef**".
                var asterisk = false;
                var count = 0;
                for (var i = 0; i < plainString.Length; i++)
                {
                    if (asterisk == true)
                    {
                        sb[i] = '*';
                    }
                    if (count == 1)
                    {
                        count = 0;
                        asterisk = !asterisk;
                    }
                    else
                    {
                        count++;
                    }
                }
                maskedString = sb.ToString();
            }
            catch (Exception)
            {
                maskedString = "***";
            }
            return maskedString;
        }


        /// <summary>
        ///  Replaces chars in a IP address string with asterisk (*), while keeping its format
        /// </summary>
        /// <param name="ipAddress">IP address that needs to be obfuscated</param>
        /// <returns>Obfuscated IP address</returns>
        public static string MaskIPAddress(string ipAddress)
        {
            var maskedString = "";
            try
            {
                // Catch all sorts of bad formats first:
                if (String.IsNullOrEmpty(ipAddress) || ipAddress.Contains("localhost"))
                    return ipAddress;

                // Input with no digits is treated as a host name, not an address.
                if (!ipAddress.Any(char.IsDigit))
                    return MaskEveryTwoCharacters(ipAddress);
                
                // Handling IPV6 address (collon)
                if (ipAddress.Count(f => (f == ':')) > 1)
                {
                    var splits = ipAddress.Split(':');

                    StringBuilder restBuilder = new StringBuilder();

                    for (int i = 0; i < splits.Length - 1; i++)
                    {
                        // Each group is replaced with asterisks of the same length.
                        restBuilder.Append(MaskExceptFirstCharacters(splits[i]) + ":");
                    }
                    maskedString = string.Format("{0}{1}", restBuilder, splits[splits.Length - 1]);
                }

                else if (ipAddress.Contains(":"))
                {
                    // Handling local machine collon port string - note that a "localhost" should already be covered
                    var splits = ipAddress.Split(':');
                    // With one colon, an IPv4 address with a port is expected. The first two
                    // octets are replaced with asterisks and the last two are kept.
                    var octets = splits[0].Split('.');
                    if (octets.Length == 4)
                    {
                        // uint.Parse throws on non-numeric octets, and the catch turns that into
                        // the fully masked form.
                        uint.Parse(octets[0]);
                        uint.Parse(octets[1]);
                        maskedString = string.Format("{0}.{1}.{2}.{3}:{4}",
                            "***", "***", octets[2], octets[3], splits[1]);
                    }
                    // Unparsable IP formats
                    else
                    {
                        maskedString = "***.***.***.***";
                    }
                }
                else
                {
                    var octets = ipAddress.Split('.');
                    if (octets.Length == 4)
                    {
                        uint.Parse(octets[0]);
                        uint.Parse(octets[1]);
                        maskedString = string.Format("{0}.{1}.{2}.{3}", "***", "***", octets[2], octets[3]);
                    }

                    // Unparsable IP formats
                    else
                    {
                        maskedString = "***.***.***.***";
                    }
                }
            }
            catch (Exception)
            {
                maskedString = "***.***.***.***";
            }

            return maskedString;
        }



        /// <summary>
        /// Replaces all chars in a string with asterisk (*), except the first and last characters
        /// </summary>
        /// <param name="plainText">String that needs to be obfuscated</param>
        /// <returns>Obfuscated string</returns>
        public static string MaskExceptFirstLastCharacters(string plainText)
        {
            var maskedString = "";
            try
            {
                // Null or empty String
                if (String.IsNullOrEmpty(plainText))
                    return plainText;

                switch (plainText.Length)
                {
                    // Short values are fully or partly hidden. Longer ones always show two
                    // asterisks, so the real length is not revealed.
                    case 1: maskedString = "*"; break;
                    case 2: maskedString = "**"; break;
                    case 3: maskedString = string.Format("{0}**", plainText[0]); break;
                    case 4: maskedString = string.Format("{0}**{1}", plainText[0], plainText[3]); break;
                    default: maskedString = string.Format("{0}**{1}", plainText[0], plainText[plainText.Length - 1]); break;
                }
            }
            catch (Exception)
            {
                maskedString = "***";
            }

            return maskedString;
        }

        /// <summary>
        /// Obfuscates all file paths
        /// e.g. C:\Users\JohnDoe\AppData\Local\Temp\3\tmpC935.tmp --> C*\tm*.*p 
        /// </summary>
        /// <param name="plainTextFilePath">File path e.g. C:\Users\JohnDoe\AppData\Local\Temp\3\tmpC935.tmp</param>
        /// <returns>Obfuscated file path e.g. C*\tm*.*p </returns>
        public static string MaskFilePaths(string plainTextFilePath)
        {
            var maskedString = "";
            try
            {
                // Null or empty String
                if (String.IsNullOrEmpty(plainTextFilePath))
                    return plainTextFilePath;

                // GetDirectoryName returns null for a root path; IsNullOrWhiteSpace below covers
                // that.
                var directoryPath = Path.GetDirectoryName(plainTextFilePath);
                var fileName = Path.GetFileNameWithoutExtension(plainTextFilePath);
                var fileExtension = Path.GetExtension(plainTextFilePath);

                if (string.IsNullOrWhiteSpace(directoryPath))
                    directoryPath = "";
                else if (directoryPath.Length > 1)
                    directoryPath = string.Format("{0}*", directoryPath[0]);
                else
                    directoryPath = "*";

                // Only the first letter of the directory is kept. For names longer than two
                // characters, the first two letters are kept.
                if (fileName?.Length > 2)
                    fileName = string.Format("{0}{1}*", fileName[0], fileName[1]);
                else
                    fileName = "*";

                if (string.IsNullOrWhiteSpace(fileExtension))
                    fileExtension = "";
                else if (fileExtension.Length > 2)
                    fileExtension = string.Format(".*{0}", fileExtension[fileExtension.Length - 1]);
                else
                    fileExtension = ".*";

                // Path.Combine uses the platform's separator.
                maskedString = Path.Combine(directoryPath, fileName) + fileExtension;
            }
            catch (Exception)
            {
                maskedString = "***";
            }
            return maskedString;
        }

        /// <summary>
        /// Simple string masking routine (repeating-key XOR)
        /// </summary>
        /// <param name="text">The string to encrypt.</param>
        /// <param name="key">The key use to encrypt input string.</param>
        /// <returns>Returns the encrypted string.</returns>
        public static string XorCrypt(string text, string key)
        {
            var result = new StringBuilder();

            for (int i = 0; i < text.Length; i++)
                result.Append((char)((uint)text[i] ^ (uint)key[i % key.Length]));

            return result.ToString();
        }

        /// <summary>
        /// Simple XOR for any unsigned int masking
        /// </summary>
        /// <param name="input">The value to mask.</param>
        /// <param name="key">The key to XOR the value with.</param>
        /// <returns>The masked value.</returns>
        public static uint XorCrypt(uint input, uint key)
        {
            return input ^ key;
        }
    }
}
