/*
 * WCF service contract exposing the same disk operations across a process boundary: instead of out
 * error codes, each operation returns a ServiceReturn, typed with a payload where there is one. It
 * also adds Ping and Terminate, which the in-process interface lacks.
 */
using System.ServiceModel;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware.Ipc;

namespace Lannoto.Contracts.Interfaces.Vmware
{
    [ServiceContract]
    public interface IVddkManagedIpc
    {
        [OperationContract]
        ServiceReturn Ping();

        [OperationContract]
        ServiceReturn<VddkConnectReturn> Connect(string serveraddress, string username, string password, string snapshotMoref, string vmMoref, bool isVCenter, bool readOnly = true, string sslThumbprint = null, string[] transportModes = null, uint port = 0);

        [OperationContract]
        ServiceReturn<ulong> Open(byte connectionId, string vmdkPath, bool readOnly = true);

        [OperationContract]
        ServiceReturn<ulong> Close(byte connectionId);

        /// <summary>
        /// Unlike the in-process Read, no buffer is passed in, so the read result has to come back
        /// inside VddkReadReturn; Write still takes its buffer.
        /// </summary>
        [OperationContract]
        ServiceReturn<VddkReadReturn> Read(byte connectionId, ulong startsector, ulong numSectors);

        [OperationContract]
        ServiceReturn<ulong> Write(byte connectionId, ulong offsetSector, ulong lengthSectors, byte[] buffer);

        [OperationContract]
        ServiceReturn<string> CurrentTransportMode(byte connectionId);

        [OperationContract]
        ServiceReturn<ulong> Disconnect(byte connectionId);

        [OperationContract]
        ServiceReturn<ulong> Terminate();
    }
}
