/*
 * WCF service contract for moving data as streams. A client downloads by file id, or uploads a
 * plain or verifiable stream and gets a result back. The download queue is a settable property.
 */
using System.ServiceModel;
using System.IO;

using Lannoto.Contracts.Data.RemoteDataTransfer;

namespace Lannoto.Contracts.Interfaces.RemoteDataTransfer
{
    [ServiceContract]
    public interface IRemoteDataTransferServer
    {
        IRemoteDataTransferDownloadQueue DownloadQueue { get; set; }

        [OperationContract]
        Stream DownloadStream(string fileId);

        [OperationContract]
        RemoteDataTransferResult UploadStream(Stream stream);

        [OperationContract]
        RemoteDataTransferResult UploadVerifiableStream(Stream stream);
    }
}
