/*
 * Presents a VMware virtual disk, seen at a given snapshot, as a seekable read/write stream
 * through VDDK. The constructor checks that the disk capacity is a whole number of 512-byte units
 * and takes the backing file name for three backing types. It then opens a writable VDDK
 * connection, retrying once after the first failure, and reads back the transport mode actually in
 * use. On failure it disconnects any partly opened handle and resets the connection id before
 * throwing a coded error. Length comes from the stored capacity.
 */
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Vmware;
using Lannoto.Providers.Vmware.BackupRestore;
using Lannoto.Providers.Vmware.vSphere;
using Lannoto.Providers.Vmware.VDDK;
using System;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Vim25Api;
using System.Reflection;
using SessionManager = Lannoto.Providers.Vmware.SessionManager;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware
{
    public class VmwareReplicationStream : VmwareBaseStream
    {
        /// <summary>
        /// Kept in kilobytes; Length converts to bytes when asked.
        /// </summary>
        private readonly Int64 capacityInKB;

        public VmwareReplicationStream(SessionManager session, IVddkManaged vddk, VirtualMachine vm, VirtualMachineSnapshot snapshot,
            VirtualDisk virtualDisk, HostOperatingSystemType hostOs, IVmwareControllerOptions vmwareControllerOptions)
            : base(vddk, session, vm.mor, snapshot.mor, hostOs, vmwareControllerOptions)
        {
            var mb = MethodBase.GetCurrentMethod();
            Log(mb, "Initializing VmwareReplicationStream");
            Log(mb, "Printing Parameters:");
            Log(mb, "Parameters Printed");
            // The base constructor has already run by now and has dereferenced vm and snapshot, so
            // only virtualDisk is checked here.
            if (virtualDisk == null)
            {
                throw new ArgumentNullException(nameof(virtualDisk));
            }

            // Flags are set before any connection is made, so the stream reports full read, write
            // and seek capability.
            InternalCanWrite = true;
            InternalCanSeek = true;
            InternalCanRead = true;

            // For example, 10,485,760 KB becomes 10,737,418,240 bytes.
            var diskCapacity = (ulong)(virtualDisk.capacityInKB * 1024);
            Log(mb, string.Format("diskCapacity: {0}", diskCapacity));

            // The capacity in bytes must divide into whole 512-byte units, or construction stops
            // with the coded error.
            if ((diskCapacity % 512ul) != 0)
            {
                Log(mb, $"diskCapacity%512 = {diskCapacity % 512ul} - Not a multiple of 512 - Error");

                // Return an error if parameters are invalid.
                throw new Exception("ALTERR_VMWARERESTORESTREAM_001");
            }

            capacityInKB = virtualDisk.capacityInKB;

            // Only these three backing types set _filename; any other backing leaves it as the
            // base class has it.
            VirtualDeviceBackingInfo backing = virtualDisk.backing;
            if (backing is VirtualDiskFlatVer2BackingInfo)
            {
                var backingInfo = (VirtualDiskFlatVer2BackingInfo)backing;
                _filename = backingInfo.fileName;
                Log(mb, "BackingInfo - VirtualDiskFlatVer2BackupInfo");
                Log(mb, string.Format("filename: {0}", _filename));
            }
            else if (backing is VirtualDiskSeSparseBackingInfo)
            {
                var backingInfo = (VirtualDiskSeSparseBackingInfo)backing;
                _filename = backingInfo.fileName;
                Log(mb, "BackingInfo - VirtualDiskSeSparseBackingInfo");
                Log(mb, string.Format("filename: {0}", _filename));
            }
            else if (backing is VirtualDiskRawDiskMappingVer1BackingInfo)
            {
                var backingInfo = (VirtualDiskRawDiskMappingVer1BackingInfo)backing;
                _filename = backingInfo.fileName;
                Log(mb, "BackingInfo - VirtualDiskRawDiskMappingVer1BackingInfo");
                Log(mb, string.Format("filename: {0}", _filename));
            }

            // Runs before the first Connect, so any change it makes to the transport applies from
            // the first attempt.
            ForceNbdTransportIfSpecialCharExists();

            // Runs at most twice: the first failure sets _sanTransportTried and loops again, and a
            // failure once that flag is set is rethrown with its original stack.
            while (true)
            {
                try
                {
                    Connect(readOnly: false);
                }
                catch (Exception ex)
                {
                    // A partly opened handle is closed, and the id is reset to zero to mark that
                    // no connection is held, before retrying or rethrowing.
                    if (_vddkConnectiondId != 0)
                    {
                        DisconnectVddk();
                    }
                    _vddkConnectiondId = 0;
                    if (_sanTransportTried)
                    {
                        Log(mb, "An exception has occurred while initializing the VmwareRestoreStream", ex);
                        throw;
                    }
                    else
                    {
                        Log(mb, "First connection attempt has failed. Will retry without the option of SAN transport");
                        _sanTransportTried = true;
                        continue;
                    }
                }
                break;
            }

            try
            {
                //Attempt to retrieve the effective transport method.
                var transport = vddk.CurrentTransportMode(_vddkConnectiondId);
                // Any mode other than "san" also sets the flag, recording that SAN is not in use
                // on this connection.
                if (transport != "san")
                {
                    _sanTransportTried = true;
                }

                Log(mb, "Connected with transport mode: " + transport);
            }
            catch (VddkException vixEx)
            {
                Log(mb, "A VddkException has occured - Could not retrieve current transport method", vixEx);

                if (_vddkConnectiondId != 0)
                {
                    DisconnectVddk();
                }
                _vddkConnectiondId = 0;
                // The coded message carries _errorCode and its translated text, separated by
                // "|^|".
                throw new Exception($"ALTERR_VMWARERESTORESTREAM_003|^|{_errorCode}|^|{VddkManaged.TranslateVixErrorCode(_errorCode)}", vixEx);
            }
            catch (Exception outherEx)
            {
                Log(mb, "An interop exception has occurred with VDDK", outherEx);

                if (_vddkConnectiondId != 0)
                {
                    DisconnectVddk();
                }
                _vddkConnectiondId = 0;
                // Any other failure in the transport query is wrapped under a separate code, after
                // the same disconnect and reset.
                throw new Exception("ALTERR_VMWARERESTORESTREAM_004", outherEx);
            }
        }

        ~VmwareReplicationStream()
        {
            // Runs only if the stream was never disposed; passing false selects the base class's
            // finalizer cleanup path.
            Dispose(false);
        }

        public override long Length
        {
            get
            {
                // Same conversion as in the constructor: 10,485,760 KB reports 10,737,418,240
                // bytes.
                return capacityInKB * 1024;
            }
        }
    }
}
