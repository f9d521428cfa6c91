/*
 * Serves the server side of the transfer contract. Downloads poll the download queue for a file id
 * and reply with a memory stream whose first byte is the dequeue result code, followed by the file
 * bytes or an error message, so every reply has at least one byte. Uploads are read fully into
 * memory and passed to the callback given to the constructor, and its result goes back to the
 * caller. Block-verified uploads are refused with an Exception result.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer
{
    /// <summary>
    /// One instance handles every call, and calls may run at the same time, so the queue, logger
    /// and callback held here are shared by concurrent requests.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        UseSynchronizationContext = false,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RemoteTransferServer : IRemoteDataTransferServer
    {
        /// <summary>
        /// Receives the whole upload body as one array and decides the result sent back. The
        /// parameterless constructor leaves it null.
        /// </summary>
        private readonly Func<byte[], RemoteDataTransferResult> dataReceivedFunc;

        /// <summary>
        /// Downloads are served from this queue by file id. It can be replaced from outside after
        /// construction.
        /// </summary>
        public IRemoteDataTransferDownloadQueue DownloadQueue { get; set; }

        private readonly ILogProvider logProvider = new BlankLogProvider();

        public RemoteTransferServer()
        {
            DownloadQueue = new DownloadQueue();
            logProvider = new BlankLogProvider();
            this.dataReceivedFunc = null;
        }

        public RemoteTransferServer(ILogProvider logProvider, Func<byte[], RemoteDataTransferResult> dataReceivedFunc)
        {
            DownloadQueue = new DownloadQueue();
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.dataReceivedFunc = dataReceivedFunc;
        }

        public virtual Stream DownloadStream(string fileId)
        {
            try
            {
                byte[] tempBuffer = new byte[0];
                RemoteDataTransferDequeueResult result = RemoteDataTransferDequeueResult.Error;
                // Polls up to 50 times at 100 ms, so a caller waits about 5 seconds at most before
                // getting QueueIsEmpty back.
                for (int triesCount = 0; triesCount < 50; triesCount++)
                {
                    result = DownloadQueue.DequeueData(fileId, out tempBuffer);
                    if (result != RemoteDataTransferDequeueResult.QueueIsEmpty)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }

                // Any result other than QueueIsEmpty ends polling at once. Reaching here with
                // QueueIsEmpty means all 50 tries found nothing.
                switch (result)
                {
                    case RemoteDataTransferDequeueResult.Success:

                        // The stream is one byte larger to hold the status byte. For example, a
                        // 4096-byte chunk gives a 4097-byte stream that starts with the Success
                        // code.
                        MemoryStream tempStream = new MemoryStream(tempBuffer.Length + 1);
                        tempStream.WriteByte((byte)result);
                        tempStream.Write(tempBuffer, 0, tempBuffer.Length);
                        // Writing leaves the position at the end, so without this rewind a reader
                        // would see no data.
                        tempStream.Seek(0, SeekOrigin.Begin);

                        return tempStream;

                    case RemoteDataTransferDequeueResult.QueueCancelled:
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "IStreaming - DownloadStream Queue Canceled");
                        // When the queue holds error text for this id, it is sent as UTF-8 after
                        // the QueueCancelled byte. Otherwise only the status byte goes back.
                        string stringError = DownloadQueue.GetErrorMessage(fileId);
                        if (!string.IsNullOrEmpty(stringError))
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                "Detected base64 encoded error message");
                            var tempByteSegment = System.Text.Encoding.UTF8.GetBytes(stringError);
                            MemoryStream _tempStream = new MemoryStream(tempByteSegment.Length + 1);
                            _tempStream.WriteByte((byte)result);
                            _tempStream.Write(tempByteSegment, 0, tempByteSegment.Length);
                            _tempStream.Seek(0, SeekOrigin.Begin);
                            return _tempStream;
                        }
                        return new MemoryStream(new byte[1] { (byte)result });

                    case RemoteDataTransferDequeueResult.Error:
                    case RemoteDataTransferDequeueResult.QueueDoesNotExist:
                    case RemoteDataTransferDequeueResult.NetworkError:
                    case RemoteDataTransferDequeueResult.QueueIsEmpty:
                    // Every other outcome is reported as the bare status byte, including a queue
                    // that is still empty after polling.
                    default:
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "IStreaming - DownloadStream Queue: " + result.ToString());
                        return new MemoryStream(new byte[1] { (byte)result });
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as one from the queue, becomes a single Error byte, so the
                // caller still gets a readable reply.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "IStreaming - DownloadStream Error", ex);
                return new MemoryStream(new byte[1] { (byte)RemoteDataTransferDequeueResult.Error });
            }
        }

        public virtual RemoteDataTransferResult UploadStream(Stream stream)
        {
            try
            {
                using (MemoryStream tempStream = new MemoryStream())
                {
                    // Copying into a MemoryStream first gives a seekable buffer with a known
                    // length.
                    CopyStream(stream, tempStream);
                    tempStream.Seek(0, SeekOrigin.Begin);
                    byte[] buffer = CopyStreamToBuffer(tempStream, tempStream.Length);

                    // An exception thrown by the callback is caught below and returned as an
                    // Exception result with its message.
                    return dataReceivedFunc(buffer);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "IStreaming - UploadStream Error", ex);
                return new RemoteDataTransferResult(RemoteDataTransferResultType.Exception, ex.Message);
            }
        }

        public virtual RemoteDataTransferResult UploadVerifiableStream(Stream stream)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "IStreaming - UploadVerifiableStream Error - The Server does not support Block Verification.  Please disable this from the TransferSettings.");
            return new RemoteDataTransferResult(RemoteDataTransferResultType.Exception, "The Server does not support Block Verification.  Please disable this from the TransferSettings.");
        }
        private static void CopyStream(Stream input, Stream output)
        {
            // Copies in 8 MB chunks until Read returns 0 at the end of the input.
            byte[] buffer = new byte[8 * 1024 * 1024];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
        }

        private static byte[] CopyStreamToBuffer(Stream input, long length)
        {
            byte[] buffer = new byte[length];
            input.Seek(0, SeekOrigin.Begin);
            // One Read is enough because the source here is a MemoryStream, which returns every
            // requested byte it holds.
            input.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static bool CompareChecksums(byte[] a, byte[] b)
        {
            // Arrays of different length never match. Otherwise the first differing byte returns
            // false.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the 16-byte MD5 hash with Error set to empty. If hashing throws, it returns null
        /// with the exception message in Error.
        /// </summary>
        private byte[] GetChecksum(byte[] buffer, out string Error)
        {
            Error = "";
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    return md5.ComputeHash(buffer);
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Works like the buffer overload but hashes the stream from its current position to the
        /// end.
        /// </summary>
        private byte[] GetChecksum(Stream stream, out string Error)
        {
            Error = "";
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    return md5.ComputeHash(stream);
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return null;
            }
        }
    }
}
