/*
 * Wraps virtual-disk access in-process: Connect returns a byte connection id that Open, Read,
 * Write, Close and Disconnect take, and every call except CurrentTransportMode reports a VIX error
 * code through an out parameter.
 */
using System;
using System.ServiceModel;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware.Ipc;

namespace Lannoto.Contracts.Interfaces.Vmware
{
    public interface IVddkManaged : IDisposable
    {
        /// <summary>
        /// readOnly defaults to true, as on Open; sslThumbprint, transportModes and port are
        /// optional, with port 0 by default.
        /// </summary>
        byte Connect(string serveraddress, string username, string password, string snapshotMoref, string vmMoref, bool isVCenter, out ulong vixErrorCode, bool readOnly = true, string sslThumbprint = null, string[] transportModes = null, uint port = 0);
        void Open(byte connectionId, string vmdkPath, out ulong vixErrorCode, bool readOnly = true);
        void Close(byte connectionId, out ulong vixErrorCode);
        void Read(byte connectionId, ulong startsector, ulong numSectors, byte[] buffer, out ulong vixErrorCode);
        string CurrentTransportMode(byte connectionId);
        void Disconnect(byte connectionId, out ulong vixErrorCode);
        void Write(byte connectionId, ulong offsetSector, ulong lengthSectors, byte[] buffer, out ulong vixErrorCode);
    }
}
