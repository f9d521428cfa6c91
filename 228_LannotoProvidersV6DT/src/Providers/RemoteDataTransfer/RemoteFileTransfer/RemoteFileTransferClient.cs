/*
 * Copies one file to or from a remote server in blocks of 2097152 bytes. A
 * certificate-authenticated net.tcp control service starts, ends or cancels the transfer, and a
 * RemoteTransferClient data channel moves the blocks. TransferFile, DownloadFile and
 * TestConnection each build one instance through the private constructor, which starts the
 * transfer, records its guid and block count, and opens the local file. Uploads push every block
 * through sendData, and the Acknowledge callback marks each one; downloads keep up to ten requests
 * in flight, and DownloadedBlock writes each block at its offset. The shared counters tell the
 * calling thread when to end or cancel the transfer.
 */
using Lannoto.Base;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer.RemoteFileTransfer
{
    /// <summary>
    /// One instance handles one transfer in one direction, chosen when it is constructed. Callers
    /// must close the file and the data channel themselves, as the static methods do in their
    /// finally blocks.
    /// </summary>
    public class RemoteFileTransferClient : IDisposable
    {
        /// <summary>
        /// Data channel for the blocks; its callbacks are Acknowledge for uploads and
        /// DownloadedBlock for downloads.
        /// </summary>
        private readonly RemoteTransferClient _rtc;
        private readonly RemoteDataTransferConnectionDetails connDetails;
        /// <summary>
        /// One flag per block, set the first time that block is acknowledged (upload) or written
        /// (download); its length is the block count.
        /// </summary>
        bool[] acknowledged;
        /// <summary>
        /// Source file for an upload, or destination file for a download.
        /// </summary>
        AltFileStream fs;
        /// <summary>
        /// Set only for uploads; sendData uses it to size the last block.
        /// </summary>
        long fileLength;
        /// <summary>
        /// Transfer id returned by the control service; every later control call and every block
        /// header refers to it.
        /// </summary>
        string guid;
        /// <summary>
        /// The 16 bytes of guid, copied into the first 16 bytes of every upload block.
        /// </summary>
        byte[] guidbytes;
        /// <summary>
        /// Counts down as blocks are first marked in acknowledged; other threads read it to see
        /// whether the transfer has finished.
        /// </summary>
        volatile int remainingblocks;
        /// <summary>
        /// Set by Acknowledge when the data channel reports a failed upload block; it stops
        /// sendData and the wait in TransferFile.
        /// </summary>
        volatile bool error;
        /// <summary>
        /// Guards downloadCounter, DownloadStopped, DownloadCompleted and lastReceived between the
        /// requesting thread and the download callbacks.
        /// </summary>
        private object downloadCounterLock = new object();
        /// <summary>
        /// Created with ten slots in ProcessDownloadFile; each download request takes a slot and
        /// each DownloadedBlock outcome gives it back.
        /// </summary>
        Semaphore s;
        /// <summary>
        /// DownloadStopped ends the request loop after a terminal dequeue result; DownloadCompleted
        /// is set once every block has been written.
        /// </summary>
        bool DownloadStopped, DownloadCompleted;
        /// <summary>
        /// Number of download requests sent whose callback has not yet run; the semaphore keeps it
        /// at ten or fewer.
        /// </summary>
        byte downloadCounter;
        /// <summary>
        /// Set after the request loop ends, so that QueueDoesNotExist while draining is logged
        /// instead of raised.
        /// </summary>
        bool downloadwaitingfinish;
        /// <summary>
        /// Control service address built in the constructor, reused by every later control call.
        /// </summary>
        private string endpointAddress;
        /// <summary>
        /// Shortens the empty-queue timeout in DownloadedBlock from 300000 to 30000 ms.
        /// </summary>
        private bool testing;
        private ILogProvider _logger;
        /// <summary>
        /// Environment.TickCount of the last block handled, the start point for the empty-queue
        /// timeout.
        /// </summary>
        long lastReceived;

        /// <summary>
        /// Every control channel uses transport security with a client certificate.
        /// </summary>
        private const System.ServiceModel.SecurityMode securitymode = System.ServiceModel.SecurityMode.Transport;

        /// <summary>
        /// Checks the connection end to end by downloading the server's test file into a uniquely
        /// named temporary folder. It returns true only if the download succeeds and the result is
        /// exactly 100 bytes, all zero. Every failure gives false instead of an exception, and the
        /// folder is removed in any case.
        /// </summary>
        public static bool TestConnection(string address, int controlPort, string controlEndpoint, int binaryPort, string binaryEndpoint,
            Contracts.Interfaces.Logging.ILogProvider logger, string temporaryFolderParentPath)
        {
            if (logger == null)
                logger = new Contracts.Interfaces.Logging.BlankLogProvider();

            logger.Trace(MethodBase.GetCurrentMethod().Name, "Test File Transfer connection:");
            logger.Trace(MethodBase.GetCurrentMethod().Name, "Address:          " + address);
            logger.Trace(MethodBase.GetCurrentMethod().Name, "Control port:     " + controlPort);
            logger.Trace(MethodBase.GetCurrentMethod().Name, "Control endpoint: " + controlEndpoint);
            logger.Trace(MethodBase.GetCurrentMethod().Name, "Binary port:      " + binaryPort);
            logger.Trace(MethodBase.GetCurrentMethod().Name, "Binary endpoint:  " + binaryEndpoint);

            string tempFolderPath = null;
            string path = null;
            try
            {
                // A new Guid in the folder name keeps concurrent tests from sharing a folder.
                tempFolderPath = Paths.Combine(temporaryFolderParentPath, "FTtest_" + Guid.NewGuid().ToString());
                path = Paths.Combine(tempFolderPath, "TEST.DAT");
                if (!FolderOp.Exists(tempFolderPath))
                    FolderOp.Create(tempFolderPath);
                // Empty source and id, overwrite true, download direction and test mode: the
                // constructor calls StartTestDownload and expects a single block.
                using (RemoteFileTransferClient rftc = new RemoteFileTransferClient(address, controlPort, controlEndpoint, binaryPort, binaryEndpoint,
                    "", path, true, "", false, logger, true))
                {
                    try
                    {
                        rftc.ProcessDownloadFile();
                        // Passes the guid from the test download, because no caller id exists
                        // here.
                        rftc.EndFileDownload(rftc.guid);
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        // Runs even when the download throws, so the file handle and data channel
                        // are released before the result is decided.
                        rftc.CloseFile();
                        rftc._rtc.CloseAndDispose();
                    }
                    if (FileOp.Exists(path))
                    {
                        long size;
                        try
                        {
                            size = FileOp.GetFileSize(path, true);
                        }
                        catch
                        {
                            return false;
                        }
                        // A test file of any other size counts as a failed connection.
                        if (size != 100)
                            return false;
                        byte[] file = new byte[100];
                        try
                        {
                            using (AltFileStream fs = new AltFileStream(path, AltFileStream.OpenMode.Read, null, null))
                            {
                                fs.Read(file, 0, 100);
                            }

                            // Any non-zero byte means the test block arrived corrupted.
                            for (int n = 0; n < 100; n++)
                            {
                                if (file[n] != 0)
                                    return false;
                            }
                            return true;
                        }
                        catch { }
                    }
                    // Reached when the file is missing or the read throws, since that catch falls
                    // through to here.
                    return false;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                // Cleanup runs on every return path; delete failures are swallowed so they cannot
                // turn a result into an exception.
                if (path != null && FileOp.Exists(path))
                {
                    try
                    {
                        FileOp.SafeDelete(path);
                    }
                    catch { }
                }
                if (tempFolderPath != null)
                {
                    try
                    {
                        FolderOp.Delete(tempFolderPath, null);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Uploads localFile to destinationFile on the server and throws IOException unless every
        /// block was acknowledged and the server confirmed the end of the upload. On any failure
        /// the upload is cancelled on the server first.
        /// </summary>
        public static void TransferFile(string address, int controlPort, string controlEndpoint, int binaryPort, string binaryEndpoint,
            string localFile, string destinationFile, string id, Contracts.Interfaces.Logging.ILogProvider logger, bool overwrite = false)
        {
            if (logger == null)
                logger = new Contracts.Interfaces.Logging.BlankLogProvider();
            using (RemoteFileTransferClient rftc = new RemoteFileTransferClient(address, controlPort, controlEndpoint, binaryPort, binaryEndpoint,
                localFile, destinationFile, overwrite, id, true, logger))
            {
                try
                {
                    // Sends all blocks; acknowledgements come back on the data channel's callback
                    // and may still be outstanding when this returns.
                    rftc.sendData();
                    // Polls every 50 ms until the Acknowledge callback has counted down every
                    // block or reported an error.
                    while (rftc.remainingblocks > 0 && !rftc.error)
                        Thread.Sleep(50);
                    if (!rftc.error)
                    {
                        // A block can still be unacknowledged here, so the flags are checked one
                        // by one.
                        if (rftc.acknowledged.Any(x => !x))
                        {
                            rftc.CancelReceiveFile(id);
                            throw new System.IO.IOException("Not all blocks were acknowledged");
                        }

                        // EndUpload returning false means the server could not complete the file.
                        if (!rftc.EndReceiveFile(id))
                        {
                            rftc.CancelReceiveFile(id);
                            throw new System.IO.IOException("Error while copying file");
                        }
                    }
                    else
                    {
                        // A failed block acknowledgement reaches this branch.
                        rftc.CancelReceiveFile(id);
                        throw new System.IO.IOException("Error while copying file");
                    }
                }
                finally
                {
                    rftc.CloseFile();
                    rftc._rtc.CloseAndDispose();
                }
            }
        }

        /// <summary>
        /// Downloads remotePath into destinationFile, throwing if any block is missing or a dequeue
        /// fails. The file and data channel are closed even on failure.
        /// </summary>
        public static void DownloadFile(string address, int controlPort, string controlEndpoint, int binaryPort, string binaryEndpoint,
            string remotePath, string destinationFile, string id, Contracts.Interfaces.Logging.ILogProvider logger, bool overwrite = false)
        {
            if (logger == null)
                logger = new Contracts.Interfaces.Logging.BlankLogProvider();
            using (RemoteFileTransferClient rftc = new RemoteFileTransferClient(address, controlPort, controlEndpoint, binaryPort, binaryEndpoint,
                remotePath, destinationFile, overwrite, id, false, logger))
            {
                try
                {
                    rftc.ProcessDownloadFile();
                    // Tells the server the download is finished only after every block was
                    // written; a failure above skips it.
                    rftc.EndFileDownload(id);
                }
                finally
                {
                    rftc.CloseFile();
                    rftc._rtc.CloseAndDispose();
                }
            }
        }

        /// <summary>
        /// Opens a fresh control channel, configured as in the constructor, to call EndDownload,
        /// then closes the local file. The channel and factory are closed and disposed whatever
        /// happens; errors while closing are ignored.
        /// </summary>
        private void EndFileDownload(string id)
        {
            NetTcpBinding tcpBinding = new NetTcpBinding(securitymode);
            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            ChannelFactory<IRemoteFileTransferServer> channelFactory = null;
            IRemoteFileTransferServer transferClient = null;

            try
            {
                channelFactory = new ChannelFactory<IRemoteFileTransferServer>(tcpBinding, new EndpointAddress(new Uri(endpointAddress), CertificateGenerator.CreateDnsIdentity(CertificateGenerator.Names.LannotoRDT)));

                channelFactory.Credentials.ClientCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.LannotoRDT, false);
                channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                transferClient = channelFactory.CreateChannel();
                transferClient.EndDownload(guid, id);
                // The file is closed only after EndDownload returns; if that call throws,
                // CloseFile in the caller closes it.
                fs.Close();
            }
            finally
            {
                try
                {
                    if (transferClient != null)
                    {
                        ((IClientChannel)transferClient).Close();
                        ((IDisposable)transferClient).Dispose();
                        transferClient = null;
                    }
                    if (channelFactory != null)
                    {
                        channelFactory.Close();
                        ((IDisposable)channelFactory).Dispose();
                        channelFactory = null;
                    }
                }
                catch (Exception ee)
                {
                }
            }
        }

        /// <summary>
        /// Sends download requests until every block is written or a terminal dequeue result stops
        /// the loop, with at most ten requests in flight. Then it waits for all outstanding
        /// callbacks before deciding the result. It succeeds when the transfer had no blocks or
        /// DownloadCompleted was set; otherwise it throws ALTERR_FILETRANSFER_001, with the last
        /// dequeue error message, if any, as inner exception.
        /// </summary>
        private void ProcessDownloadFile()
        {
            string errorMessageFromDequeue = "";
            // Ten slots cap the requests awaiting a DownloadedBlock callback.
            s = new Semaphore(10, 10);
            // Zero retries, since a failed request is simply followed by another one.
            var ob = new RemoteDataTransferSettings { BlockRetryCount = 0 };
            // Starts the empty-queue timeout from the moment the download begins.
            lastReceived = Environment.TickCount;
            while (!DownloadCompleted && !DownloadStopped && remainingblocks > 0)
            {
                // Blocks while ten requests are outstanding; each DownloadedBlock outcome releases
                // one slot.
                s.WaitOne();
                // Counted before sending, so the drain loop below sees a request whose callback
                // has not yet run.
                lock (downloadCounterLock)
                    downloadCounter++;
                _rtc.DownloadData(0, guid, ob, out errorMessageFromDequeue);
            }
            // From here on, a QueueDoesNotExist reply to a leftover request is treated as normal.
            downloadwaitingfinish = true;
            // Polls every 100 ms until downloadCounter falls to zero, so no callback can still
            // write to the file once this method returns.
            for (; ; )
            {
                lock (downloadCounterLock)
                {
                    if (downloadCounter > 0)
                        Thread.Sleep(100);
                    else
                        break;
                }
            }
            // A download with zero blocks has nothing to wait for and counts as complete.
            if (acknowledged.Length == 0 || DownloadCompleted)
                return;
            throw new System.Exception("ALTERR_FILETRANSFER_001", string.IsNullOrEmpty(errorMessageFromDequeue) ? null : new System.Exception(errorMessageFromDequeue));
        }

        /// <summary>
        /// Opens a fresh control channel, configured as in the constructor, and returns the
        /// server's EndUpload result. The channel and factory are closed and disposed in any case.
        /// </summary>
        private bool EndReceiveFile(string id)
        {
            NetTcpBinding tcpBinding = new NetTcpBinding(securitymode);
            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            ChannelFactory<IRemoteFileTransferServer> channelFactory = null;
            IRemoteFileTransferServer transferClient = null;

            try
            {
                channelFactory = new ChannelFactory<IRemoteFileTransferServer>(tcpBinding, new EndpointAddress(new Uri(endpointAddress), CertificateGenerator.CreateDnsIdentity(CertificateGenerator.Names.LannotoRDT)));

                channelFactory.Credentials.ClientCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.LannotoRDT, false);
                channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                transferClient = channelFactory.CreateChannel();

                return transferClient.EndUpload(guid, id);
            }
            finally
            {
                try
                {
                    if (transferClient != null)
                    {
                        ((IClientChannel)transferClient).Close();
                        ((IDisposable)transferClient).Dispose();
                        transferClient = null;
                    }
                    if (channelFactory != null)
                    {
                        channelFactory.Close();
                        ((IDisposable)channelFactory).Dispose();
                        channelFactory = null;
                    }
                }
                catch (Exception ee)
                {
                }
            }
        }

        /// <summary>
        /// Builds the control endpoint, sets up the data channel, then starts the transfer on the
        /// control service. For uploads it sizes the block list from the source file; for downloads
        /// it takes the block count from the server and prepares an empty destination file. If
        /// anything fails after the data channel was initialized, that channel is closed before the
        /// exception is rethrown. The control channel used here always closes in the finally block.
        /// </summary>
        private RemoteFileTransferClient(string address, int controlPort, string controlEndpoint, int binaryPort, string binaryEndpoint,
            string srcFile, string destFile, bool overwrite, string id, bool upload, Contracts.Interfaces.Logging.ILogProvider logger, bool test = false)
        {
            if (logger == null)
                logger = new Contracts.Interfaces.Logging.BlankLogProvider();

            _logger = logger;
            if (_logger != null)
            {
                _logger.Trace(MethodBase.GetCurrentMethod().Name, "FILE:      " + srcFile);
                _logger.Trace(MethodBase.GetCurrentMethod().Name, "DEST:      " + destFile);
                _logger.Trace(MethodBase.GetCurrentMethod().Name, "OVERWRITE: " + overwrite);
                _logger.Trace(MethodBase.GetCurrentMethod().Name, "ID:        " + id);
                _logger.Trace(MethodBase.GetCurrentMethod().Name, "UPLOAD:    " + upload);
            }
            testing = test;
            endpointAddress = "net.tcp://" + address + ":" + controlPort.ToString(CultureInfo.InvariantCulture) + "/" + controlEndpoint;
            NetTcpBinding tcpBinding = new NetTcpBinding(securitymode);
            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            ChannelFactory<IRemoteFileTransferServer> channelFactory = null;
            IRemoteFileTransferServer transferClient = null;

            bool initialized = false;
            try
            {
                channelFactory = new ChannelFactory<IRemoteFileTransferServer>(tcpBinding, new EndpointAddress(new Uri(endpointAddress), CertificateGenerator.CreateDnsIdentity(CertificateGenerator.Names.LannotoRDT)));

                channelFactory.Credentials.ClientCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.LannotoRDT, false);
                channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                transferClient = channelFactory.CreateChannel();

                // Starts from the preconfigured WAN connection details, replacing only the server
                // address, binary port and channel name.
                connDetails = ConnectionDetailsManager.GetPreconfiguredConnectionDetails(ConnectionDetailsManager.ConnectionDetailsType.WAN);
                connDetails.ServerAddress = address;
                connDetails.Port = binaryPort.ToString(CultureInfo.InvariantCulture);
                connDetails.WcfChannelName = binaryEndpoint;
                // Both callbacks are wired regardless of direction; only the one matching the
                // transfer's direction is expected to fire.
                _rtc = new RemoteTransferClient(this._logger, Acknowledge, DownloadedBlock);
                _rtc.Initialize(4, connDetails);
                initialized = true;

                if (upload)
                {
                    fileLength = FileOp.GetFileSize(srcFile, true);
                    // Block count is the length divided by 2097152 (shift by 21), plus one if any
                    // remainder exists. For example, 5,000,000 bytes gives 2 full blocks plus a
                    // remainder of 805,696, so 3 blocks; a zero-length file gives 0 blocks.
                    var blocks = fileLength >> 21;
                    if ((fileLength & 2097151L) != 0L)
                        ++blocks;
                    remainingblocks = (int)blocks;
                    acknowledged = new bool[blocks];
                    fs = new AltFileStream(srcFile, AltFileStream.OpenMode.OpenRead);
                    // A null guid means the server refused to start the upload; the exception text
                    // covers the case of an existing file it could not rename.
                    guid = transferClient.StartUpload(destFile, overwrite, id);

                    if (_logger != null)
                        _logger.Trace(MethodBase.GetCurrentMethod().Name, "UPLOAD ID: " + guid);
                    if (guid == null)
                        throw new IOException("Could not rename existing file");
                    // Parsing requires the returned guid to be a valid Guid string, or the
                    // constructor throws.
                    guidbytes = new Guid(guid).ToByteArray();
                }
                else
                {
                    int blocks;
                    if (test)
                    {
                        // The test download is always expected to have a single block.
                        blocks = 1;
                        guid = transferClient.StartTestDownload();
                    }
                    else
                    {
                        guid = transferClient.StartDownload(srcFile, id, out blocks);
                        if (_logger != null)
                            _logger.Trace(MethodBase.GetCurrentMethod().Name, "BLOCKS: " + blocks);
                    }
                    if (guid == null)
                        throw new IOException("An error has occurred");

                    // The server's block count sizes the acknowledged flags; block offsets from
                    // the server must fall inside it.
                    remainingblocks = blocks;
                    acknowledged = new bool[blocks];
                    // Deletes an existing destination file, then polls every 10 ms until the
                    // deletion is visible before recreating it.
                    if (FileOp.Exists(destFile))
                    {
                        FileOp.SafeDelete(destFile);
                        while (FileOp.Exists(destFile))
                            Thread.Sleep(10);
                    }
                    // Creates an empty file and reopens it, so the blocks can be written at any
                    // offset in any order.
                    fs = new AltFileStream(destFile, AltFileStream.OpenMode.Create);
                    fs.Dispose();
                    fs = new AltFileStream(destFile, AltFileStream.OpenMode.Open);
                }
            }
            catch
            {
                if (initialized)
                    _rtc.CloseAndDispose();
                throw;
            }
            finally
            {
                try
                {
                    if (transferClient != null)
                    {
                        ((IClientChannel)transferClient).Close();
                        ((IDisposable)transferClient).Dispose();
                        transferClient = null;
                    }

                    if (channelFactory != null)
                    {
                        channelFactory.Close();
                        ((IDisposable)channelFactory).Dispose();
                        channelFactory = null;
                    }
                }
                catch (Exception ee)
                {
                }
            }
        }

        /// <summary>
        /// Closes the transfer's file if one was opened; the static methods call this before
        /// closing the data channel.
        /// </summary>
        public void CloseFile()
        {
            if (fs != null)
                fs.Close();
        }

        /// <summary>
        /// Handles the data channel's result for one download request and returns whether a block
        /// was written. Every path decrements downloadCounter and releases a semaphore slot before
        /// returning or throwing, so ProcessDownloadFile cannot wait forever. Error results also
        /// set DownloadStopped and raise an exception.
        /// </summary>
        private bool DownloadedBlock(RemoteDataTransferDownloadEventArgs arg)
        {
            switch (arg.DownloadResult)
            {
                case RemoteDataTransferDequeueResult.NetworkError:
                    lock (downloadCounterLock)
                    {
                        DownloadStopped = true;
                        downloadCounter--;
                    }
                    s.Release();
                    if (_logger != null)
                        _logger.Trace(MethodBase.GetCurrentMethod().Name, "DOWNLOAD_DATA: ERROR - NETWORK_ERROR - " + arg.ErrorMessage);
                    throw new System.Exception("Dequeue network error");
                case RemoteDataTransferDequeueResult.Error:
                    lock (downloadCounterLock)
                    {
                        DownloadStopped = true;
                        downloadCounter--;
                    }
                    s.Release();
                    if (_logger != null)
                        _logger.Trace(MethodBase.GetCurrentMethod().Name, "DOWNLOAD_DATA: ERROR - ERROR - " + arg.ErrorMessage);
                    throw new System.Exception("Dequeue error");
                // A vanished queue is an error only while the request loop is still running; once
                // draining has begun it is expected.
                case RemoteDataTransferDequeueResult.QueueDoesNotExist:
                    lock (downloadCounterLock)
                    {
                        DownloadStopped = true;
                        downloadCounter--;
                    }
                    s.Release();
                    if (!downloadwaitingfinish)
                    {
                        if (_logger != null)
                            _logger.Trace(MethodBase.GetCurrentMethod().Name, "DOWNLOAD_DATA: ERROR - QUEUE_DOES_NOT_EXIST - " + arg.ErrorMessage);
                        throw new System.Exception("ALTERR_FILETRANSFER_002");
                    }
                    if (_logger != null)
                        _logger.Trace(MethodBase.GetCurrentMethod().Name, "DOWNLOAD_DATA: NON_ERROR - QUEUE_DOES_NOT_EXIST - " + arg.ErrorMessage);
                    return false;
                // The server has finished the queue, so no more requests are sent.
                case RemoteDataTransferDequeueResult.QueueCompleted:
                    lock (downloadCounterLock)
                    {
                        DownloadStopped = true;
                        downloadCounter--;
                    }
                    s.Release();
                    if (_logger != null)
                        _logger.Trace(MethodBase.GetCurrentMethod().Name, "DOWNLOAD_DATA: NON_ERROR - QUEUE_COMPLETED - " + arg.ErrorMessage);
                    return false;
                // An empty queue is not fatal by itself; the download stops only if no block has
                // arrived for 30000 ms in test mode or 300000 ms otherwise.
                case RemoteDataTransferDequeueResult.QueueIsEmpty:
                    lock (downloadCounterLock)
                    {
                        downloadCounter--;

                        // The timeout check runs under the lock, so it reads the lastReceived
                        // value set by other callbacks.
                        if (Environment.TickCount - lastReceived > (testing ? 30000 : 300000))
                        {
                            DownloadStopped = true;
                            if (_logger != null)
                                _logger.Trace(MethodBase.GetCurrentMethod().Name, "DOWNLOAD_DATA: ERROR - QUEUE_IS_EMPTY - TIMEOUT - " + arg.ErrorMessage);
                            throw new System.Exception("ALTERR_FILETRANSFER_003");
                        }
                    }
                    // Released after the lock is left; the timeout branch throws before this, so
                    // it is not reached then.
                    s.Release();
                    return false;
                // A missing dequeue result also stops the request loop, though without an
                // exception.
                case RemoteDataTransferDequeueResult.None:
                    lock (downloadCounterLock)
                    {
                        downloadCounter--;
                        DownloadStopped = true;
                    }
                    s.Release();
                    if (_logger != null)
                        _logger.Trace(MethodBase.GetCurrentMethod().Name, "DOWNLOAD_DATA: NO_DEQUEUE_RESULT - " + arg.ErrorMessage);
                    return false;
            }
            // The block layout matches sendData: 16 bytes of guid, an 8-byte file offset at 16, a
            // 4-byte length at 24, then the data from byte 28.
            var recv = arg.DataReceived;
            long blockid = -1;
            try
            {
                var tpos = new byte[8] { recv[16], recv[17], recv[18], recv[19], recv[20], recv[21], recv[22], recv[23] };
                var pos = BitConverter.ToInt64(tpos, 0);
                var lenb = new byte[4] { recv[24], recv[25], recv[26], recv[27] };
                var len = BitConverter.ToInt32(lenb, 0);
                // Writing at the block's own offset lets blocks arrive in any order.
                fs.Seek(pos, System.IO.SeekOrigin.Begin);
                var buffer = new byte[len];
                Buffer.BlockCopy(recv, 28, buffer, 0, len);
                fs.Write(buffer, 0, len);

                // Offsets are multiples of 2097152, so for example offset 4194304 is block 2.
                blockid = pos / 2097152L;
                // A block received twice is written again but counted only once.
                if (!acknowledged[blockid])
                {
                    remainingblocks--;

                    // Setting DownloadCompleted under the lock ends the request loop in
                    // ProcessDownloadFile.
                    if (remainingblocks == 0)
                    {
                        lock (downloadCounterLock)
                            DownloadCompleted = true;
                    }

                    acknowledged[blockid] = true;
                }
            }
            catch (Exception ex)
            {
                // A malformed or unwritable block is logged and counted as handled without marking
                // its flag; DownloadStopped is not set, so the loop keeps sending requests.
                if (_logger != null)
                    _logger.Trace("DOWNLOAD_DATA: ERROR - BLOCK " + blockid, ex);
                lock (downloadCounterLock)
                {
                    downloadCounter--;
                    lastReceived = Environment.TickCount;
                }
                s.Release();
                return false;
            }
            // Receiving a block restarts the empty-queue timeout.
            lock (downloadCounterLock)
            {
                downloadCounter--;
                lastReceived = Environment.TickCount;
            }
            s.Release();
            return true;
        }

        /// <summary>
        /// Reads the source file in order and sends each block with its header, using the block
        /// index as the token that Acknowledge later reports. It stops early once a block has been
        /// reported as failed, and disposes the source file when done.
        /// </summary>
        private void sendData()
        {
            for (int n = 0, len = acknowledged.Length; n < len && !error; n++)
            {
                // Full blocks are 2097152 bytes; only the last one may be shorter. With a
                // 5,000,000-byte file, block 2 starts at 4194304 and is 805696 bytes long.
                long filePos = 2097152L * n;
                int data_block_len;
                if ((filePos + 2097151L) < fileLength)
                    data_block_len = 2097152;
                else
                    data_block_len = (int)(fileLength - filePos);

                // The 28-byte header is 16 bytes of guid, the 8-byte offset and the 4-byte length,
                // in BitConverter's byte order.
                byte[] block = new byte[data_block_len + 28];

                Array.Copy(guidbytes, block, 16);
                Array.Copy(BitConverter.GetBytes(filePos), 0, block, 16, 8);
                Array.Copy(BitConverter.GetBytes(data_block_len), 0, block, 24, 4);
                fs.Seek(filePos, SeekOrigin.Begin);
                byte[] buffer = new byte[data_block_len];
                fs.Read(buffer, 0, data_block_len);
                Buffer.BlockCopy(buffer, 0, block, 28, data_block_len);
                string outString;
                // The token n lets Acknowledge map each reply back to its block flag.
                _rtc.UploadData(n, block, new RemoteDataTransferSettings(), out outString);
            }
            fs.Dispose();
        }

        /// <summary>
        /// Data channel callback for one uploaded block, identified by its token. It counts a block
        /// down only the first time it succeeds, so duplicate acknowledgements leave
        /// remainingblocks unchanged. Any failure sets error, which stops sendData and the wait in
        /// TransferFile.
        /// </summary>
        private bool Acknowledge(RemoteDataTransferUploadEventArgs args)
        {
            if (!args.Error)
            {
                if (!acknowledged[args.Token])
                    remainingblocks--;
                acknowledged[args.Token] = true;
                return true;
            }
            error = true;
            return false;
        }

        /// <summary>
        /// Opens a fresh control channel, configured as in the constructor, to cancel the transfer
        /// with the server and dispose the local file. The channel and factory are closed and
        /// disposed in any case.
        /// </summary>
        private void CancelReceiveFile(string id)
        {
            NetTcpBinding tcpBinding = new NetTcpBinding(securitymode);
            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            ChannelFactory<IRemoteFileTransferServer> channelFactory = null;
            IRemoteFileTransferServer transferClient = null;

            try
            {
                channelFactory = new ChannelFactory<IRemoteFileTransferServer>(tcpBinding, new EndpointAddress(new Uri(endpointAddress), CertificateGenerator.CreateDnsIdentity(CertificateGenerator.Names.LannotoRDT)));

                channelFactory.Credentials.ClientCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.LannotoRDT, false);
                channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                transferClient = channelFactory.CreateChannel();
                transferClient.CancelUpload(guid, id);
                fs.Dispose();
            }
            finally
            {
                try
                {
                    if (transferClient != null)
                    {
                        ((IClientChannel)transferClient).Close();
                        ((IDisposable)transferClient).Dispose();
                        transferClient = null;
                    }
                    if (channelFactory != null)
                    {
                        channelFactory.Close();
                        ((IDisposable)channelFactory).Dispose();
                        channelFactory = null;
                    }
                }
                catch (Exception ee)
                {
                }
            }
        }

        /// <summary>
        /// Cleanup is done by CloseFile and by closing the data channel; the static methods do both
        /// in their finally blocks.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
