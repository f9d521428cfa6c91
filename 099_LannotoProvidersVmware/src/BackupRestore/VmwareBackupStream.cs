/*
 * Presents a VM snapshot disk as a readable, seekable stream through VDDK, for backup. The
 * constructor validates the disk size, then opens a VDDK connection. If the first attempt fails,
 * it marks SAN transport as tried and retries. It then records whether the connection actually
 * uses SAN. Length comes from the supplied capacity, seeking is limited to absolute positions, and
 * writing is rejected.
 */
using Lannoto.Base.Utilities;
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.Vmware;
using Lannoto.Providers.Vmware.VDDK;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;
using System.IO;
using System.Reflection;
using Vim25Api;
using Lannoto.Contracts.Interfaces.OptionSupport;

namespace Lannoto.Providers.Vmware.BackupRestore
{
    public class VmwareBackupStream : VmwareBaseStream
    {
        /// <summary>
        /// The byte size reported as Length; the constructor requires it to be a multiple of 512.
        /// </summary>
        private readonly long diskCapacity;

        public VmwareBackupStream(IVddkManaged vddkManagedInstance, SessionManager session, string filename,long diskCapacity, ManagedObjectReference vmSnapshotMor, ManagedObjectReference vmMor, HostOperatingSystemType hostOS, IVmwareControllerOptions vmwareControllerOptions)
            : base(vddkManagedInstance, session, vmMor, vmSnapshotMor, hostOS, vmwareControllerOptions)
        {
            var currentMethod = MethodBase.GetCurrentMethod();

            Log(currentMethod, "InitializingVmwareBackupStream", null);

            Log(currentMethod, "Printing Parameters:", null);
            Log(currentMethod, $"Session.Username: {session.Username}", null);
            Log(currentMethod, $"Session.VddkHost: {session.VddkHost}", null);
            Log(currentMethod, $"session.ServiceContent.about.apiType: {session.ServiceContent.about.apiType}", null);
            Log(currentMethod, $"filename: {filename}", null);
            Log(currentMethod, $"diskCapacity: {diskCapacity}", null);
            Log(currentMethod, "Parameters Printed", null);

            _filename = filename;
            this.diskCapacity = diskCapacity;

            // This runs before any connection attempt, so it can affect the transport used by the
            // first Connect call.
            ForceNbdTransportIfSpecialCharExists();

            // For example, a capacity of 1048576 leaves remainder 0 and passes, while 1000 leaves
            // 488 and throws.
            if (diskCapacity % 512 != 0)
            {
                Log(currentMethod, $"diskCapacity%512 = {diskCapacity % 512} - Invalid since it is not a multiple of 512", null);
                throw new Exception("ALTERR_VMWAREBACKUPSTREAM_001");
            }

            Boolean connected = false;
            // The loop runs at most twice when connecting fails. The first failure sets
            // _sanTransportTried and loops again, and a failure with the flag already set
            // rethrows.
            while (!connected)
            {
                try
                {
                    Connect(true);
                    connected = true;
                }
                catch (Exception exception)
                {
                    // A partially opened connection is closed and its id reset to 0. That way no
                    // stale handle is reused or left open.
                    if (_vddkConnectiondId != 0)
                    {
                        DisconnectVddk();
                    }
                    _vddkConnectiondId = 0;
                    if (_sanTransportTried)
                    {
                        Log(currentMethod, "An exception has occured while initialising the VmwareBackupStream", exception);
                        throw;
                    }

                    Log(currentMethod, "First connection attempt has failed. Will retry without the option of SAN transport", null);
                    _sanTransportTried = true;
                }
            }

            try
            {
                // A transport other than "san" also sets _sanTransportTried, so later code sees
                // SAN as already used even when the first connection succeeded.
                var transport = vddkManagedInstance.CurrentTransportMode(_vddkConnectiondId);
                if (transport != "san")
                {
                    _sanTransportTried = true;
                }
                Log(currentMethod, "Connected with transport mode: " + transport, null);
            }
            catch (VddkException ex)
            {
                Log(currentMethod, "A VddkException has occured - Could not retrieve current transport method", ex);
                // On failure, the connection opened above is released before the wrapped exception
                // leaves the constructor.
                if (_vddkConnectiondId != 0)
                {
                    DisconnectVddk();
                }
                _vddkConnectiondId = 0;
                // The message joins the code, _errorCode and its translated text with "|^|"
                // separators.
                throw new Exception(
                    $"ALTERR_VMWAREBACKUPSTREAM_002|^|{_errorCode}|^|{VddkManaged.TranslateVixErrorCode(_errorCode)}", ex);
            }
            catch (Exception ex)
            {
                Log(currentMethod, "An interop exception has occurred with VDDK", ex);
                if (_vddkConnectiondId != 0)
                {
                    DisconnectVddk();
                }
                _vddkConnectiondId = 0;
                throw new Exception("ALTERR_VMWAREBACKUPSTREAM_003", ex);
            }
        }

        /// <summary>
        /// Runs only if the stream was not disposed, and passes false to mark a finalizer-driven
        /// cleanup.
        /// </summary>
        ~VmwareBackupStream()
        {
            Dispose(false);
        }

        public override long Position
        {
            get => _position;
            // Setting Position goes through Seek, so the same origin check and base positioning
            // apply.
            set => Seek(value, SeekOrigin.Begin);
        }

        public override long Length => diskCapacity;

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {

            if (origin != System.IO.SeekOrigin.Begin)
            {
                Log(MethodBase.GetCurrentMethod(), $"SeekOrigin: {origin} - Only SeekOrigin.Being is supported", null);
                throw new System.NotSupportedException();
            }
            // The base stream repositions first, and _position is updated only if that call
            // returns without throwing.
            base.Seek(offset, origin);
            _position = offset;
            return Position;
        }

        /// <summary>
        /// Writing is not supported on this stream.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new System.NotSupportedException();
        }
    }
}
