using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.RemoteDataTransfer;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer.RemoteFileTransfer
{
    /// <summary>
    /// Class contains functions required to transfer files to and from a remote immediate server.
    /// IRemoteFileTransfer is used maintain the integrity of the client side functionality.
    /// </summary>
    public class RemoteFileTransfer : IRemoteFileTransferClient
    {
        /// <summary>
        /// Test the connection to the remote server.
        /// </summary>
        /// <param name="logger">Passthrough object to record log entries.</param>
        public bool TestConnection(string address, int controlPort, string controlEndpoint, int binaryPort, string binaryEndpoint, ILogProvider logger, string temporaryFolderParentPath)
        {
            // The temporary folder parent path is passed through for the test's local scratch
            // files.
            return RemoteFileTransferClient.TestConnection(address, controlPort, controlEndpoint, binaryPort, binaryEndpoint, logger, temporaryFolderParentPath);
        }
        /// <summary>
        /// Transfer a file to the remote server.
        /// </summary>
        /// <param name="localFile">Specify the absolute local File Path.</param>
        /// <param name="destinationFile">Base name and relative path to write to on the server.  
        /// Specified without trailing slash.</param>
        /// <param name="id">Unique File ID.  Preferably a GUID.
        /// Must be unique to the client - server relationship.</param>
        /// <param name="logger">Passthrough object to record log entries.</param>
        /// <param name="overwrite">Overwrite if exists.</param>
        public void UploadFile(
            string address,
            int controlPort,
            string controlEndpoint,
            int binaryPort,
            string binaryEndpoint,
            string localFile,
            string destinationFile, string id, ILogProvider logger, bool overwrite = false)
        {
            // Errors from the transfer come back as exceptions, since this method returns nothing.
            RemoteFileTransferClient.TransferFile(address, controlPort, controlEndpoint, binaryPort, binaryEndpoint, localFile, destinationFile, id, logger, overwrite);

        }
        /// <summary>
        /// Download a file from the remote server.
        /// </summary>
        /// <param name="remotePath">Complete path of server side source file.</param>
        /// <param name="destinationFile">Absolute local destination path.</param>
        /// <param name="id">Unique File ID.  Preferably a GUID.
        /// Must be unique to the client - server relationship.</param>
        /// <param name="logger">Passthrough object to record log entries.</param>
        /// <param name="overwrite">Overwrite if exists.</param>
        public void DownloadFile(
            string address,
            int controlPort,
            string controlEndpoint,
            int binaryPort,
            string binaryEndpoint,
            string remotePath,
            string destinationFile, string id, ILogProvider logger, bool overwrite = false)
        {
            // Downloads follow the same rules as uploads; overwrite defaults to false, so an
            // existing local file is not replaced unless asked.
            RemoteFileTransferClient.DownloadFile(address, controlPort, controlEndpoint, binaryPort, binaryEndpoint, remotePath, destinationFile, id, logger, overwrite);
        }
    }
}
