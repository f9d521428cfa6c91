/*
 * Extension methods that read an S3 object into a byte array, string or caller stream, and write a
 * byte array as an object, all through IS3Client. GetObjectContent is the core reader, and
 * GetObjectContentSafe and GetObjectUTF8 both call it. It uses GetLength to choose between a
 * pre-sized buffer and a growing MemoryStream.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using Lannoto.Contracts.Interfaces.Logging;
using Amazon.S3;
using Amazon.S3.Model;

namespace Lannoto.Providers.Deduplication.S3.Contracts
{
    public static class ExtendedObjectOperations
    {
        public static byte[] GetObjectContent(this IS3Client client, string key, ILogProvider logger)
        {
            logger.TraceDebug("GetObjectContent : " + key);
            using (var response = client.GetObject(key))
            using (var stream = response.ResponseStream)
            {
                // Prefers the response ContentLength, then the stream's own Length, and gives null
                // when neither is known.
                var length = GetLength(response, stream);
                if (length != null)
                {
                    var buffer = new byte[length.Value];
                    var offset = 0;
                    while (offset < buffer.Length)
                    {
                        var read = stream.Read(buffer, offset, buffer.Length - offset);
                        // A zero read means the stream ended, so the loop stops instead of
                        // spinning; Read may return fewer bytes than asked, which is why offset
                        // advances.
                        if (read == 0)
                            break;
                        offset += read;
                    }
                    return buffer;
                }

                // The length is unknown here, so the stream is copied into a MemoryStream that
                // grows as needed.
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Only a NotFound status becomes a null result; any other exception propagates.
        /// </summary>
        public static byte[] GetObjectContentSafe(this IS3Client client, string key, ILogProvider logger)
        {
            logger.TraceDebug("GetObjectContent : " + key);
            try
            {
                return GetObjectContent(client, key, logger);
            }
            catch (AmazonS3Exception ex) when(ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public static string GetObjectUTF8(this IS3Client client, string key, ILogProvider logger)
        {
            logger.TraceDebug("GetObjectUTF8 : " + key);
            var raw = client.GetObjectContent(key, logger);
            return Encoding.UTF8.GetString(raw);
        }

        public static void CopyObjectContent(this IS3Client client, string key, Stream destination, ILogProvider logger)
        {
            logger.TraceDebug("CopyObjectContent");
            using (var response = client.GetObject(key))
            using (var stream = response.ResponseStream)
            {
                // Copies from the response stream into the destination, which is neither rewound
                // nor disposed here.
                stream.CopyTo(destination);
            }
        }

        private static long? GetLength(GetObjectResponse response, Stream stream)
        {
            // Zero counts as a known length, so an empty object gives a zero-length buffer and the
            // read loop is skipped.
            if (response.ContentLength >= 0)
                return response.ContentLength;

            // Length throws NotSupportedException on non-seekable streams; that case falls through
            // to null.
            try
            {
                return stream.Length;
            }
            catch (NotSupportedException)
            {
            }

            return null;
        }

        public static PutObjectResponse PutObject(this IS3Client client, string key, byte[] data, ILogProvider logger, IEnumerable<KeyValuePair<string, string>> metadata = null)
        {
            logger.TraceDebug("PutObject (byte[])");
            using (var stream = new MemoryStream(data))
            {
                // autoClose is false because the using block owns the MemoryStream and disposes it
                // after PutObject returns.
                return client.PutObject(key, stream, autoClose: false, metadata);
            }
        }
    }
}
