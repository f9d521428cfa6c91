/*
 * Client contract for file transfer to one address over two endpoints: a control port and
 * endpoint, and a binary port and endpoint. It can test the connection using a temporary folder
 * parent path, and can upload or download a file. Overwrite defaults to false.
 */
using System.ServiceModel;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.RemoteDataTransfer
{
    public interface IRemoteFileTransferClient
    {
        bool TestConnection(string address, int controlPort, string controlEndpoint, int binaryPort, string binaryEndpoint, ILogProvider logger, string temporaryFolderParentPath);
        void UploadFile(string address, int controlPort, string controlEndpoint, int binaryPort, string binaryEndpoint,  string localFile, string destinationFile, string id, ILogProvider logger, bool overwrite = false);
        void DownloadFile(string address, int controlPort, string controlEndpoint, int binaryPort, string binaryEndpoint, string remotePath, string destinationFile, string id, ILogProvider logger, bool overwrite = false);
    }
}
