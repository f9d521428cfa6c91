/*
 * Opens a VDDK connection for writing to one virtual disk of the VM created by
 * VmwareRestoreProvider. It takes the provider's RestoreVirtualMachineMor,
 * VirtualMachineSnapshotMor and VirtualMachineDisks, so PrepareRestore must have run first. The
 * constructor checks the disk size, reads the file name from the disk backing, finds the matching
 * disk, connects with at most one retry and then checks the transport mode.
 */
using System;
using System.Reflection;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Vmware.Vddk;
using Lannoto.Providers.Vmware.VDDK;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Vim25Api;

namespace Lannoto.Providers.Vmware.BackupRestore
{
    public class VmwareRestoreStream : VmwareBaseStream
    {
        /// <summary>
        /// The disk passed in from the provider's configuration; its capacity gives Length.
        /// </summary>
        private readonly VirtualDisk _virtualDisk;
        /// <summary>
        /// The same-key entry from the provider's VirtualMachineDisks; construction fails if there
        /// is none.
        /// </summary>
        private readonly VirtualDisk _virtualDiskToUse;

        public VmwareRestoreStream(SessionManager session, VmwareRestoreProvider vmwareRestoreProvider, VirtualDisk virtualDisk, HostOperatingSystemType hostOs, IVmwareControllerOptions vmwareControllerOptions)
            : base(VddkManagedDirect.Instance, session, vmwareRestoreProvider.RestoreVirtualMachineMor, vmwareRestoreProvider.VirtualMachineSnapshotMor, hostOs, vmwareControllerOptions)
        {
            var methodBase = MethodBase.GetCurrentMethod();

            Log(methodBase, "InitializingVmwareRestoreStream");

            Log(methodBase, "Printing Parameters:");
            Log(methodBase, "Session.Username: " + session.Username);
            Log(methodBase, "Session.VddkHost: " + session.VddkHost);

            Log(methodBase, "Parameters Printed");

            _virtualDisk = virtualDisk;

            // Marks the stream as writable for the base class.
            InternalCanWrite = true;

            // Capacity in bytes: 2,097,152 KB gives 2,147,483,648 bytes, which divides by 512 with
            // remainder 0. Any nonzero remainder aborts construction.
            var diskCapacity = (ulong)(virtualDisk.capacityInKB * 1024);
            Log(methodBase, string.Format("DiskCapacity: {0}", diskCapacity));

            if (diskCapacity % 512 != 0)
            {
                Log(methodBase, string.Format("diskCapacity%512 = {0} - Not a multiple of 512 - Error", diskCapacity % 512));
                throw new Exception("ALTERR_VMWARERESTORESTREAM_001");
            }

            // The change id is only logged, while the file name is kept in _filename; any backing
            // type other than the three below leaves both untouched.
            var backingChangeId = string.Empty;
            var backingInfo = virtualDisk.backing;

            if (backingInfo is VirtualDiskFlatVer2BackingInfo)
            {
                var flatBackingInfo = (VirtualDiskFlatVer2BackingInfo)backingInfo;
                backingChangeId = flatBackingInfo.changeId;
                _filename = flatBackingInfo.fileName;
                Log(methodBase, "BackingInfo - VirtualDiskFlatVer2BackupInfo");
                Log(methodBase, "ChangeId: " + backingChangeId);
                Log(methodBase, "filename: " + _filename);
            }
            else if (backingInfo is VirtualDiskSeSparseBackingInfo)
            {
                var sparseBackingInfo = (VirtualDiskSeSparseBackingInfo)backingInfo;
                backingChangeId = sparseBackingInfo.changeId;
                _filename = sparseBackingInfo.fileName;
                Log(methodBase, "BackingInfo - VirtualDiskSeSparseBackingInfo");
                Log(methodBase, "ChangeId: " + backingChangeId);
                Log(methodBase, "filename: " + _filename);
            }
            else if (backingInfo is VirtualDiskRawDiskMappingVer1BackingInfo)
            {
                var rawDiskMappingBackingInfo = (VirtualDiskRawDiskMappingVer1BackingInfo)backingInfo;
                backingChangeId = rawDiskMappingBackingInfo.changeId;
                _filename = rawDiskMappingBackingInfo.fileName;
                Log(methodBase, "BackingInfo - VirtualDiskRawDiskMappingVer1BackingInfo");
                Log(methodBase, "ChangeId: " + backingChangeId);
                Log(methodBase, "filename: " + _filename);
            }

            // Runs after _filename may have been set from the backing.
            ForceNbdTransportIfSpecialCharExists();

            Log(methodBase, string.Format("Looking up VirtualDisk: {0}", virtualDisk.key));

            // A not-found line is logged for every disk checked before the match.
            foreach (var disk in vmwareRestoreProvider.VirtualMachineDisks)
            {
                if (disk.key == virtualDisk.key)
                {
                    Log(methodBase, "VirtualDisk Key found");
                    _virtualDiskToUse = disk;
                    break;
                }
                Log(methodBase, "VirtualDisk Key was not found");
            }

            if (_virtualDiskToUse == null)
            {
                Log(methodBase, "virtualDiskToUse is NULL");
                throw new Exception("ALTERR_VMWARERESTORESTREAM_002");
            }

            // Connection is attempted at most twice. The first failure disconnects any partial
            // connection, sets _sanTransportTried and retries; a failure once that flag is set is
            // rethrown unchanged.
            while (true)
            {
                try
                {
                    Connect(readOnly: false);
                }
                catch (Exception ex)
                {
                    if (_vddkConnectiondId != 0)
                    {
                        DisconnectVddk();
                    }
                    _vddkConnectiondId = 0;

                    if (_sanTransportTried)
                    {
                        Log(methodBase, "An exception has occurred while initializing the VmwareRestoreStream", ex);
                        throw;
                    }

                    Log(methodBase, "First connection attempt has failed. Will retry without the option of SAN transport");
                    _sanTransportTried = true;
                    continue;
                }
                
                break;
            }

            try
            {
                // A connection that is not using "san" also sets _sanTransportTried, so the flag
                // ends up true unless SAN is in use.
                var transportMode = _vddkManagedInstance.CurrentTransportMode(_vddkConnectiondId);

                if (transportMode != "san")
                {
                    _sanTransportTried = true;
                }

                Log(methodBase, "Connected with transport mode: " + transportMode);
            }
            catch (VddkException ex)
            {
                Log(methodBase, "A VddkException has occurred - Could not retrieve current transport method", ex);
                if (_vddkConnectiondId != 0)
                {
                    DisconnectVddk();
                }
                _vddkConnectiondId = 0;
                throw new Exception(string.Format("ALTERR_VMWARERESTORESTREAM_003|^|{0}|^|{1}", _errorCode, VddkManaged.TranslateVixErrorCode(_errorCode)), ex);
            }
            catch (Exception ex)
            {
                Log(methodBase, "An interop exception has occurred with VDDK", ex);
                if (_vddkConnectiondId != 0)
                {
                    DisconnectVddk();
                }
                _vddkConnectiondId = 0;
                throw new Exception("ALTERR_VMWARERESTORESTREAM_004", ex);
            }
        }

        /// <summary>
        /// Calls Dispose(false), the finalizer form of disposal.
        /// </summary>
        ~VmwareRestoreStream()
        {
            Dispose(false);
        }

        /// <summary>
        /// In bytes, computed from the capacity in KB: 10 KB gives 10240.
        /// </summary>
        public override long Length { get { return _virtualDisk.capacityInKB * 1024; } }
    }
}
