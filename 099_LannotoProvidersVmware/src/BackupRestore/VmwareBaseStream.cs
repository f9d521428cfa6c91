/*
 * Exposes a VDDK virtual disk, reached through a vSphere session, as a seekable stream that reads
 * and writes whole 512-byte sectors. A static constructor builds two transport-mode lists once per
 * process. Connect uses the list that starts with "san" until _sanTransportTried is set, and then
 * the list without it. When Read or Write fails for the first time, they set that flag,
 * disconnect, reconnect and retry the same request, so a second failure rethrows. _filename must
 * be set before Connect. Dispose closes and disconnects the disk, then disposes the VDDK instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Streams;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Vmware.VDDK;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Providers.Vmware.BackupRestore
{
    public class VmwareBaseStream : LannotoStream
    {
        /// <summary>
        /// Supplies the host, credentials, API type and VIM port that Connect passes to VDDK.
        /// </summary>
        protected readonly SessionManager _session;
        private readonly Vim25Api.ManagedObjectReference _vmMor;
        private readonly Vim25Api.ManagedObjectReference _vmSnapshotMor;
        /// <summary>
        /// Available modes in the order san, nbd, nbdssl, so SAN is tried first when VDDK reports
        /// it.
        /// </summary>
        protected static readonly string[] _trySanTransportList;
        /// <summary>
        /// The same modes with "san" removed, used once _sanTransportTried is true.
        /// </summary>
        protected static readonly string[] _dontTrySanTransportList;
        protected readonly IVddkManaged _vddkManagedInstance;
        private readonly HostOperatingSystemType _hostOs;
        private readonly IVmwareControllerOptions _vmwareControllerOptions;
        private bool _disposed;

        /// <summary>
        /// Receives the code from every VDDK call through its out parameter, and is reused to build
        /// error messages with the translated code.
        /// </summary>
        protected ulong _errorCode;
        /// <summary>
        /// Zero means no connection; DisconnectVddk and the retry paths reset it to 0.
        /// </summary>
        protected byte _vddkConnectiondId;
        /// <summary>
        /// Staging buffer of 16777216 bytes (32768 sectors) that holds the whole sectors read for
        /// one chunk; Read never requests more than this.
        /// </summary>
        protected readonly byte[] _tempBuffer = new byte[16777216];
        /// <summary>
        /// Once true, Connect picks the list without SAN, and a further Read or Write failure is
        /// rethrown instead of retried.
        /// </summary>
        protected bool _sanTransportTried;
        protected string _filename;
        /// <summary>
        /// Remembered so that a reconnection in Read reopens the disk in the same mode.
        /// </summary>
        private bool _readOnly;

        /// <summary>
        /// Example: if VDDK reports {"nbdssl","san"}, the try list is [san, nbdssl] and the other
        /// list is [nbdssl]; if it reports none of the three, both lists become [nbd].
        /// </summary>
        static VmwareBaseStream()
        {
            try
            {
                string[] tmSupported = VddkManaged.AvailableTransportModes;
                List<string> transports = new List<string>();

                //make sure "san" is the first attempt if it's even supported
                if (tmSupported.Any(x => (x == "san")))
                    transports.Add("san");
                if (tmSupported.Any(x => (x == "nbd")))
                    transports.Add("nbd");
                if (tmSupported.Any(x => (x == "nbdssl")))
                    transports.Add("nbdssl");

                //nbd is always supported as a fallback
                if (transports.Count == 0)
                    transports.Add("nbd");

                _trySanTransportList = transports.ToArray();

                //remove the san just in case it was in that list
                if (transports[0] == "san")
                    transports.RemoveAt(0);

                _dontTrySanTransportList = transports.ToArray();
            }
            catch
            {
                //something failed retrieving the available modes - default to very basic nbd
                string[] fallback = new[] { "nbd" };
                // Any failure, including one from querying the modes, leaves both lists as plain
                // nbd.
                _dontTrySanTransportList = fallback;
                _trySanTransportList = fallback;
            }
        }

        /// <summary>
        /// Only the VDDK instance is null-checked. The session, object references and options are
        /// stored as given, and Connect dereferences them. No connection is made here.
        /// </summary>
        protected VmwareBaseStream(IVddkManaged vddkManagedInstance, SessionManager session, Vim25Api.ManagedObjectReference vmMor, Vim25Api.ManagedObjectReference vmSnapshotMor, HostOperatingSystemType hostOs, IVmwareControllerOptions vmwareControllerOptions)
        {
            _vddkManagedInstance = vddkManagedInstance ?? throw new ArgumentNullException(nameof(vddkManagedInstance));
            _session = session;
            _hostOs = hostOs;
            _vmMor = vmMor;
            _vmSnapshotMor = vmSnapshotMor;
            _vmwareControllerOptions = vmwareControllerOptions;
            InternalCanSeek = true;
            InternalCanRead = true;
        }

        /// <summary>
        /// Runs in two stages, connect and then open, each with its own error codes. A
        /// VddkException yields a message carrying the VIX code and its translation separated by
        /// "|^|". Any other exception yields a bare code.
        /// </summary>
        protected void Connect(bool readOnly)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                Log(methodBase, "Connecting to VDDK");
                _readOnly = readOnly;

                // The vCenter flag is true only when the session's API type is "VirtualCenter".
                // The SSL thumbprint is fetched again on every connect. The transport list is
                // chosen by _sanTransportTried.
                _vddkConnectiondId = _vddkManagedInstance.Connect(
                    _session.VddkHost,
                    _session.Username,
                    _session.Password,
                    _vmSnapshotMor.Value,
                    _vmMor.Value,
                    _session.ServiceContent.about.apiType == "VirtualCenter",
                    out _errorCode,
                    readOnly,
                    VddkManaged.RetrieveSslThumbprint(_session, _vmMor, _hostOs, _vmwareControllerOptions.ForceVShpere65SslThumbprintRetrievalMode),
                    _sanTransportTried ? _dontTrySanTransportList : _trySanTransportList,
                    (uint)_session.VimPort
                    );

                Log(methodBase, $"Connected to VDDK - VDDK Connection ID: {_vddkConnectiondId}");
            }
            catch (VddkException vddkEx)
            {
                Log(methodBase, "A VddkException has occurred - Could not connect to VDDK", vddkEx);
                throw new Exception($"ALTERR_VMWARERESTORESTREAM_005|^|{_errorCode}|^|{VddkManaged.TranslateVixErrorCode(_errorCode)}", vddkEx);
            }
            catch (Exception ex)
            {
                Log(methodBase, "An exception has occurred - Could not connect to VDDK", ex);
                throw new Exception("ALTERR_VMWARERESTORESTREAM_006", ex);
            }
            // The disk is opened only after the connection succeeds. If opening fails, the
            // connection ID stays set, which is why the retry paths disconnect when the ID is
            // nonzero.
            try
            {
                Log(methodBase, "Opening Disk");

                _vddkManagedInstance.Open(_vddkConnectiondId, _filename, out _errorCode, readOnly);
                Log(methodBase, "Disk Opened");
            }
            catch (VddkException vddkEx)
            {
                Log(methodBase, $"A VddkException has occurred - Could not open disk - ErrorCode: {_errorCode}", vddkEx);
                throw new Exception($"ALTERR_VMWARERESTORESTREAM_007|^|{_errorCode}|^|{VddkManaged.TranslateVixErrorCode(_errorCode)}", vddkEx);
            }
            catch (Exception ex)
            {
                Log(methodBase, $"An exception has occurred - Could not open disk - ErrorCode: {_errorCode}", ex);
                throw new Exception("ALTERR_VMWARERESTORESTREAM_008", ex);
            }
        }

        /// <summary>
        /// Closes the disk and then disconnects. Each step logs and swallows its own exception so
        /// that the second step still runs. The ID is reset to 0 whatever the outcome.
        /// </summary>
        protected void DisconnectVddk()
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();

            Log(methodBase, $"Disconnecting VddkConnectionId: {_vddkConnectiondId}");

            try
            {
                Log(methodBase, "Closing VddkConnection");
                _vddkManagedInstance.Close(_vddkConnectiondId, out _errorCode);
                Log(methodBase, "VddkConnection Closed");
            }
            catch (Exception ex)
            {
                Log(methodBase, "Could not close VddkConnection - Log and continue", ex);
            }
            try
            {
                Log(methodBase, "Disconnecting VddkConnection");
                _vddkManagedInstance.Disconnect(_vddkConnectiondId, out _errorCode);
                Log(methodBase, "VddkConnection Disconnected");
            }
            catch (Exception ex)
            {
                Log(methodBase, "Could not disconnect VddkConnection - Log and continue", ex);
            }
            _vddkConnectiondId = 0;
        }

        /// <summary>
        /// Exceptions are logged and swallowed so that Dispose can finish.
        /// </summary>
        protected void DisposeVddk()
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            try
            {
                Log(methodBase, "Termination Vddk Application Process");
                _vddkManagedInstance.Dispose();
                Log(methodBase, "Vddk Application Process Terminated");
            }
            catch (Exception ex)
            {
                Log(methodBase, "Could not terminate Vddk Application Process - Log and continue", ex);
            }
        }

        /// <summary>
        /// A filename containing '@' marks SAN as already tried, so this must run before Connect
        /// for the next connection to use the non-SAN list.
        /// </summary>
        protected void ForceNbdTransportIfSpecialCharExists()
        {
            if (_filename.Contains("@"))
            {
                _sanTransportTried = true;
                Tracer.Info("Forcing NBD transport mode due to special character '@' in filename " + this._filename, this, nameof(ForceNbdTransportIfSpecialCharExists));
            }
        }

        /// <summary>
        /// Backing value for Position. Neither it nor the Position setter checks range or
        /// alignment, unlike Seek.
        /// </summary>
        protected long _position { get; set; }
        public override long Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// The origin is ignored and the offset is treated as absolute. Example: 1024 is accepted,
        /// while 1000 is rejected because 1000 % 512 = 488. An offset equal to Length is allowed.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            if (offset > Length)
            {
                Log(methodBase, $"Offset = {offset} > Length = {Length} - Fail");
                throw new ArgumentException("ALTERR_VMWAREBACKUPSTREAM_008");
            }

            if (offset % 512 != 0)
            {
                Log(methodBase, $"Offset%512 = {offset % 512} - Not a multiple of 512 - Fail");
                throw new ArgumentException("ALTERR_VMWAREBACKUPSTREAM_009");
            }

            _position = offset;
            return Position;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            bool failed = false;
            int amt = 0;

            // The caller's buffer must hold offset + count bytes even if count is later clamped.
            Lannoto.Base.Errors.Enforce.Condition(offset + count <= buffer.Length, "offset + length > buffer.length");
            MethodBase methodBase = MethodBase.GetCurrentMethod();
            // At or past the end, count becomes zero or negative, the loop is skipped, and 0 is
            // returned.
            if (Position + count > Length)
            {
                count = (int)(Length - Position);  // requests may go beyond the end, VDDK cannot do that
            }

            while (count > 0)
            {
                // Each pass reads the whole sectors that cover the next chunk. Example: Position
                // 1000 with count 100 gives startSector 1 and startSectorOffset 488.
                long startSector = (Position / 512);
                long startSectorOffset = (Position % 512);

                // The chunk includes the leading bytes of the first sector, so in the example
                // tempCount is 588.
                long tempCount = (count + startSectorOffset);
                if (tempCount > 16777216)
                    tempCount = 16777216; // edge read

                // Last sector of the chunk, counted from the sector-aligned start. In the example,
                // (1000 - 488 + 588 - 1) / 512 = 2, so sectors 1 to 2 are read.
                long endSector = (Position - startSectorOffset + tempCount - 1) / 512;
                // Repeats the same chunk after a reconnection and exits with break once the read
                // succeeds.
                while (true)
                {
                    try
                    {
                        try
                        {
                            // Always reads into the start of _tempBuffer. The requested bytes are
                            // picked out later at startSectorOffset.
                            _vddkManagedInstance.Read(_vddkConnectiondId, (ulong)startSector, ((ulong)(endSector - startSector + 1)), _tempBuffer, out _errorCode);
                        }
                        catch (VddkException vddkEx)
                        {
                            failed = true;
                            Log(methodBase, "A VddkException occurred while reading the data", vddkEx);
                            foreach (string transport in _trySanTransportList)
                                Log(methodBase, "trySanTransportList: " + transport);
                            foreach (string transport in _dontTrySanTransportList)
                                Log(methodBase, "dontTrySanTransportList: " + transport);
                            Log(methodBase, "Translated VIX Error Code: " + VddkManaged.TranslateVixErrorCode(_errorCode));
                            throw new Exception($"ALTERR_VMWAREBACKUPSTREAM_010|^|{_errorCode}|^|{VddkManaged.TranslateVixErrorCode(_errorCode)}", vddkEx);
                        }
                        catch (Exception ex)
                        {
                            failed = true;
                            Log(methodBase, "An interop exception occurred while reading the data", ex);
                            Log(methodBase, "Translated VIX Error Code: " + VddkManaged.TranslateVixErrorCode(_errorCode));
                            throw new Exception("ALTERR_VMWAREBACKUPSTREAM_011", ex);
                        }
                        finally
                        {
                            // Dumps the chunk parameters only when a catch above has set failed,
                            // before the wrapped exception propagates.
                            if (failed)
                            {
                                Log(methodBase, $"Parameters:");
                                Log(methodBase, $"VddkConnectionId: {_vddkConnectiondId}");
                                Log(methodBase, $"offset: {offset}");
                                Log(methodBase, $"amt: {amt}");
                                Log(methodBase, $"count: {count}");
                                Log(methodBase, $"startSector: {startSector}");
                                Log(methodBase, $"startSectorOffset: {startSectorOffset}");
                                Log(methodBase, $"tempCount: {tempCount}");
                                Log(methodBase, $"startSector: {startSector}");
                                Log(methodBase, $"endSector: {endSector}");
                            }
                        }
                    }
                    catch (Exception intex)
                    {
                        // The inner catches rethrow wrapped exceptions, so every read failure
                        // lands here. After SAN has been given up, the wrapped exception is
                        // rethrown unchanged.
                        if (_sanTransportTried)
                        {
                            Log(methodBase, "Reading from VDDK has failed and wasn't connected via SAN transport. Will fail completely");
                            throw;
                        }

                        Log(methodBase, "Reading from the stream has failed, will retry using another transport method", intex);

                        // Set before reconnecting so that Connect uses the list without SAN and
                        // any next failure ends the read.
                        _sanTransportTried = true;

                        // The connection is dropped before reconnecting. The ID is cleared again
                        // so that the catch below sees 0 unless Connect assigned a new one.
                        DisconnectVddk();

                        _vddkConnectiondId = 0;

                        try
                        {
                            // Reuses _readOnly so the disk reopens in the mode of the first
                            // Connect.
                            Connect(_readOnly);
                        }
                        catch (Exception)
                        {
                            Log(methodBase, "Reconnection failed. Will fail completely");

                            // Connect may have connected but failed to open the disk; that
                            // connection is dropped before rethrowing.
                            if (_vddkConnectiondId != 0)
                            {
                                DisconnectVddk();
                            }

                            _vddkConnectiondId = 0;

                            throw;
                        }

                        try
                        {
                            // Also confirms the new connection works. If the query fails, the
                            // connection is dropped and a new error code is thrown.
                            Log(methodBase, "Connected with transport mode: " + VddkManaged.CurrentTransportMode(_vddkConnectiondId));
                        }
                        catch (VddkException vddkEx)
                        {
                            Log(methodBase, "A VddkException has occurred - Could not retrieve current transport method", vddkEx);

                            if (_vddkConnectiondId != 0)
                            {
                                DisconnectVddk();
                            }

                            _vddkConnectiondId = 0;

                            throw new Exception($"ALTERR_VMWAREBACKUPSTREAM_012|^|{_errorCode}|^|{VddkManaged.TranslateVixErrorCode(_errorCode)}", vddkEx);
                        }
                        catch (Exception ex)
                        {
                            Log(methodBase, "An interop exception has occurred with VDDK", ex);

                            if (_vddkConnectiondId != 0)
                            {
                                DisconnectVddk();
                            }

                            _vddkConnectiondId = 0;

                            throw new Exception("ALTERR_VMWAREBACKUPSTREAM_013", ex);
                        }

                        // Retries the read with the same sector numbers, which were computed
                        // before the failure.
                        continue;
                    }

                    break;
                }

                // Skips the leading bytes of the first sector. In the example, 588 - 488 = 100
                // bytes are copied from index 488.
                int copyCount = (int)(tempCount - startSectorOffset);
                Buffer.BlockCopy(_tempBuffer, (int)startSectorOffset, buffer, offset, (int)(tempCount - startSectorOffset));

                // Position advances only by bytes actually delivered, so the next pass starts at
                // the following unread byte.
                Position += copyCount;
                amt += copyCount;
                offset += copyCount;
                count -= copyCount;
            }

            return amt;
        }

        /// <summary>
        /// Writes count / 512 whole sectors at sector Position / 512. Trailing bytes after the last
        /// full sector and any sub-sector part of Position are dropped. Example: Position 1536 with
        /// count 1100 writes 2 sectors from sector 3, and Position ends at 2560.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            bool failed = false;

            int lengthSectors = count / 512;
            ulong offsetSector = (ulong)(Position / 512);

            byte[] data = buffer;
            // The VDDK call takes no offset, so a nonzero offset copies the sector-aligned part
            // into a new array. With offset 0, the caller's buffer is passed as is.
            if (offset != 0)
            {
                data = new byte[lengthSectors * 512];
                Buffer.BlockCopy(buffer, offset, data, 0, data.Length);
            }

            MethodBase methodBase = MethodBase.GetCurrentMethod();

            while (true)
            {
                try
                {
                    try
                    {
                        // The data is taken from buffer starting at the offset argument.
                        _vddkManagedInstance.Write(_vddkConnectiondId,
                                       offsetSector,
                                       (ulong)lengthSectors,
                                       data,
                                       out _errorCode);
                    }
                    catch (VddkException vddkEx)
                    {
                        Log(methodBase, "A VddkException occurred while writing the data", vddkEx);
                        Log(methodBase, "Translated VIX Error Code: " + VddkManaged.TranslateVixErrorCode(_errorCode));
                        foreach (string transport in _trySanTransportList)
                            Log(methodBase, "trySanTransportList: " + transport);
                        foreach (string transport in _dontTrySanTransportList)
                            Log(methodBase, "dontTrySanTransportList: " + transport);
                        failed = true;
                        throw new Exception($"ALTERR_VMWARERESTORESTREAM_011|^|{_errorCode}|^|{VddkManaged.TranslateVixErrorCode(_errorCode)}", vddkEx);
                    }
                    catch (Exception ex)
                    {
                        Log(methodBase, "An Interop occurred while writing the data", ex);
                        Log(methodBase, "Translated VIX Error Code: " + VddkManaged.TranslateVixErrorCode(_errorCode));

                        failed = true;

                        throw new Exception("ALTERR_VMWARERESTORESTREAM_012", ex);
                    }
                    finally
                    {
                        // Logs the sector parameters only after a failure, before the wrapped
                        // exception leaves this block.
                        if (failed)
                        {
                            Log(methodBase, $"Parameters:");
                            Log(methodBase, $"VddkConnectionId: {_vddkConnectiondId}");
                            Log(methodBase, $"lengthSectors: {lengthSectors}");
                            Log(methodBase, $"offsetSector: {offsetSector}");
                        }
                    }
                }
                catch (Exception intex)
                {
                    // Every write failure reaches here. After SAN has been given up, the wrapped
                    // exception is rethrown.
                    Log(methodBase, $"Writing to the stream has failed at offset: {offset}, length of buffer {count}");

                    if (_sanTransportTried)
                    {
                        Log(methodBase, "Writing to VDDK has failed and wasn't connected via SAN transport. Will fail completely");
                        throw;
                    }

                    Log(methodBase, "Writing to the stream has failed, will retry using another transport method", intex);

                    // Set before reconnecting so that Connect uses the list without SAN and a
                    // second failure is final.
                    _sanTransportTried = true;

                    DisconnectVddk();

                    _vddkConnectiondId = 0;

                    try
                    {
                        // Always reopens the disk read-write, whatever mode was used before.
                        Connect(false);
                    }
                    catch (Exception)
                    {
                        Log(methodBase, "Reconnection failed. Will fail completely");
                        
                        // A connection made before the disk failed to open is dropped before
                        // rethrowing.
                        if (_vddkConnectiondId != 0)
                        {
                            DisconnectVddk();
                        }

                        _vddkConnectiondId = 0;

                        throw;
                    }

                    try
                    {
                        // Queries the mode through the instance rather than the static VddkManaged
                        // call used in Read. A failure disconnects and throws.
                        Log(methodBase, "Connected with transport mode:" + _vddkManagedInstance.CurrentTransportMode(_vddkConnectiondId));
                    }
                    catch (VddkException vddkEx)
                    {
                        Log(methodBase, "A VddkException has occurred - Could not retrieve current transport method", vddkEx);
                        if (_vddkConnectiondId != 0)
                        {
                            DisconnectVddk();
                        }

                        _vddkConnectiondId = 0;

                        throw new Exception($"ALTERR_VMWARERESTORESTREAM_013|^|{_errorCode}|^|{VddkManaged.TranslateVixErrorCode(_errorCode)}", vddkEx);
                    }
                    catch (Exception ex)
                    {
                        Log(methodBase, "An interop exception has occurred with VDDK", ex);

                        if (_vddkConnectiondId != 0)
                        {
                            DisconnectVddk();
                        }

                        _vddkConnectiondId = 0;

                        throw new Exception("ALTERR_VMWARERESTORESTREAM_014", ex);
                    }

                    // Retries the write of the same sectors on the new connection.
                    continue;
                }

                break;
            }

            // Position moves to the sector boundary after the written data.
            offsetSector += (ulong)lengthSectors;
            Position = (long)offsetSector * 512;
        }

        /// <summary>
        /// Runs the disposing path and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeat calls do nothing. The connection is closed before the
        /// VDDK instance is disposed, which keeps that order.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    DisconnectVddk();
                    DisposeVddk();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Without an exception the text is traced as info, with one as an error. Interactive
        /// sessions also echo the text to the console.
        /// </summary>
        protected void Log(MethodBase methodBase, string text, Exception ex = null)
        {
            if (ex == null)
                Tracer.Info(text, this, methodBase.Name);
            else
                Tracer.Error(text, ex, this, methodBase.Name);

            if (Environment.UserInteractive)
                Console.WriteLine(text);
        }
    }
}
