/*
 * Implements IVddkManaged inside the current process by forwarding every call except Dispose to
 * the matching static VddkManaged method. Arguments, return values and out error codes pass
 * through unchanged. One shared instance is created on first access of Instance and reused after
 * that.
 */
using System;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Data.Vmware.Ipc;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Vmware.VDDK;

namespace Lannoto.Providers.Vmware.Vddk
{
    public class VddkManagedDirect : IVddkManaged
    {
        /// <summary>
        /// Lazy in its default mode is thread-safe, so the factory runs at most once even when
        /// several threads read Instance at the same moment.
        /// </summary>
        static readonly Lazy<VddkManagedDirect> InternalInstance = new Lazy<VddkManagedDirect>(() => new VddkManagedDirect());

        public static VddkManagedDirect Instance
        {
            get
            {
                return InternalInstance.Value;
            }
        }

        /// <summary>
        /// The returned byte is the connection ID that Open, Read, Write, CurrentTransportMode,
        /// Close and Disconnect take afterwards. It comes straight from VddkManaged.Connect.
        /// </summary>
        public byte Connect(string serveraddress, string username, string password, string snapshotMoref, string vmMoref, bool isVCenter,
            out ulong vixErrorCode, bool readOnly = true, string sslThumbprint = null, string[] transportModes = null, uint port = 0)
        {
            return VddkManaged.Connect(serveraddress, username, password, snapshotMoref, vmMoref, isVCenter, out vixErrorCode, readOnly, sslThumbprint, transportModes, port);
        }

        public void Open(byte connectionId, string vmdkPath, out ulong vixErrorCode, bool readOnly = true)
        {
            VddkManaged.Open(connectionId, vmdkPath, out vixErrorCode, readOnly);
        }

        public void Close(byte connectionId, out ulong vixErrorCode)
        {
            VddkManaged.Close(connectionId, out vixErrorCode);
        }

        public void Read(byte connectionId, ulong startsector, ulong numSectors, byte[] buffer, out ulong vixErrorCode)
        {
            VddkManaged.Read(connectionId, startsector, numSectors, buffer, out vixErrorCode);
        }

        public string CurrentTransportMode(byte connectionId)
        {
            return VddkManaged.CurrentTransportMode(connectionId);
        }

        public void Disconnect(byte connectionId, out ulong vixErrorCode)
        {
            VddkManaged.Disconnect(connectionId, out vixErrorCode);
        }

        /// <summary>
        /// Does nothing, so disposing the shared Instance has no effect on later calls made through
        /// it.
        /// </summary>
        public void Dispose()
        {
        }

        public void Write(byte connectionId, ulong offsetSector, ulong lengthSectors, byte[] buffer, out ulong vixErrorCode)
        {
            VddkManaged.Write(connectionId, offsetSector, lengthSectors, buffer, out vixErrorCode);
        }
    }
}
