/*
 * WCF service contract for server-side file transfer sessions. StartUpload and StartDownload
 * return a string, and the End and Cancel calls take a guid and an id. StartDownload also returns
 * a block count through an out parameter.
 */
using System.ServiceModel;

namespace Lannoto.Contracts.Interfaces.RemoteDataTransfer
{
    [ServiceContract]
    public interface IRemoteFileTransferServer
    {
        [OperationContract]
        string StartUpload(string destFilePath, bool overwrite, string id);

        [OperationContract]
        string StartDownload(string srcFilePath, string id, out int blocks);

        [OperationContract]
        string StartTestDownload();

        [OperationContract]
        bool EndUpload(string guid, string id);

        [OperationContract]
        bool EndDownload(string guid, string id);

        [OperationContract]
        void CancelUpload(string guid, string id);
    }
}
