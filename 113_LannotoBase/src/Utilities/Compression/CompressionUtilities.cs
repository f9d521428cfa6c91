/*
 * Round-trips text through GZip; the same encoding must be passed to both methods.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Lannoto.Base.Utilities.Compression
{
    /// <summary>
    /// Packs text into GZip bytes for sending, and back.
    /// </summary>
    public static class CompressionUtilities
    {
        public static byte[] Compress(string text, Encoding encoding)
        {
            var bytes = encoding.GetBytes(text);
            using (var output = new MemoryStream())
            {
                // The gzip stream is closed before the buffer is read so its last block and footer
                // are written; ToArray still works on the closed memory stream.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }

                return output.ToArray();
            }
        }

        public static string Decompress(byte[] data, Encoding encoding)
        {
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                // The whole decompressed content is buffered before decoding.
                return encoding.GetString(output.ToArray());
            }
        }
    }
}
