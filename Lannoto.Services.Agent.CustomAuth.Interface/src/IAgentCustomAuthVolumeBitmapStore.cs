using System;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Data.VSS.VolumeBitmapStoreTransmitter;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// The agent's volume bitmap store: CBT bitmaps are saved and read in sessions, in chunks.
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthVolumeBitmapStore
    {
        [OperationContract]
        ServiceReturn<Guid> VolumeBitmapStoreStartSaveSession(VolumeSnapshotDetail volumeSnapshotDetail, int bitsSizeInBytes);

        [OperationContract]
        ServiceReturn<StartSessionGetResponse> VolumeBitmapStoreStartGetSession(string fromSnapshotSetId, string toSnapshotSetId, string fromVolumeSnapshotId, string toVolumeSnapshotId);

        [OperationContract]
        ServiceReturn<byte[]> VolumeBitmapStoreGetData(Guid id, long offset, long length);

        [OperationContract]
        ServiceReturn VolumeBitmapStoreSendData(Guid id, byte[] bits, long offset, long length);

        [OperationContract]
        ServiceReturn VolumeBitmapStoreEndSaveSession(Guid id);

        [OperationContract]
        ServiceReturn VolumeBitmapStoreEndGetSession(Guid id);
    }
}
