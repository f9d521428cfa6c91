/*
 * Moves a volume snapshot's bitmap to and from a remote agent service in fixed-size chunks, using
 * session-based calls. StoreBitmap opens a save session, pushes the bits chunk by chunk with their
 * byte offsets, then closes the session. CalculateCombinedBitmap opens a get session for a pair of
 * set and volume snapshot ids, allocates an array of the length the service reports, pulls chunks
 * into it and closes the session. Every remote call opens its own connection with the default
 * connection details and the long timeout. Failures, including non-success results, are traced and
 * rethrown as a plain Exception carrying a distinct error-code string.
 */
using System;
using System.Linq;
using Lannoto.Constants.Snapshot;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Services.Agent.CustomAuth.Interface;
using StartSessionGetResponse = Lannoto.Contracts.Data.VSS.VolumeBitmapStoreTransmitter.StartSessionGetResponse;

namespace Lannoto.Providers.Snapshot.Store
{
    /// <summary>
    /// Implements IVolumeBitmapStore by relaying each operation to the agent service rather than
    /// storing anything locally.
    /// </summary>
    public class VolumeBitmapStoreTransmitter : IVolumeBitmapStore
    {
        /// <summary>
        /// Opens a proxy connection per call; the helpers below pass it a callback that runs the
        /// service method on the proxy.
        /// </summary>
        private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
        private readonly IConnectionManager connectionManager;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Throws ArgumentNullException for a missing proxy helper or connection manager; the log
        /// provider is stored as given without a check.
        /// </summary>
        public VolumeBitmapStoreTransmitter(IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper,
            IConnectionManager connectionManager, ILogProvider logProvider)
        {
            if (agentCustomAuthProxyHelper == null)
            {
                throw new ArgumentNullException("agentCustomAuthProxyHelper");
            }
            if (connectionManager == null)
            {
                throw new ArgumentNullException("connectionManager");
            }
            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper;
            this.connectionManager = connectionManager;
            this.logProvider = logProvider;
        }

        /// <summary>
        /// Steps must run in order: start session, send every chunk, end session. With a null
        /// Bitmap, dataSize is 0, so no chunk is sent, but the session is still started (announcing
        /// length -1) and ended. If the chunk size were 4 and Bits held 10 bytes, chunks would go
        /// at offsets 0, 4 and 8 with lengths 4, 4 and 2.
        /// </summary>
        public void StoreBitmap(VolumeSnapshotDetail volumeSnaphot)
        {
            Guid id = this.StartSaveSession(volumeSnaphot);
            var index = 0;
            long dataSize = volumeSnaphot.Bitmap != null ? volumeSnaphot.Bitmap.Bits.Length : 0;
            var buffer = new byte[VolumeBitmapStoreConstants.TransmitterChunkSizeBytes];
            while (index < dataSize)
            {
                var length = (int)Math.Min(dataSize - index, VolumeBitmapStoreConstants.TransmitterChunkSizeBytes);
                // Only the last partial chunk gets a smaller array, so buffer.Length can drive the
                // copy, the send and the index advance. Full chunks reuse one array, overwritten
                // on each pass.
                if (length < VolumeBitmapStoreConstants.TransmitterChunkSizeBytes)
                {
                    buffer = new byte[length];
                }


                Array.Copy(volumeSnaphot.Bitmap.Bits, index, buffer, 0, buffer.Length);
                // The offset passed is the chunk's position in Bits, so the service can place each
                // chunk.
                this.SendData(id, buffer, index, buffer.Length);

                index += buffer.Length;
            }

            // Reached only if every send succeeded; a failed send throws before the session is
            // ended here.
            this.EndSaveSession(id);
        }

        /// <summary>
        /// Returns the bitmap object from the get-session response, with its Bits filled from the
        /// chunks fetched in this session.
        /// </summary>
        public VolumeBitmap CalculateCombinedBitmap(string fromSetSnapshotSystemId, string toSetSnapshotSystemId, string fromVolumeSnaphotSystemId, string toVolumeSnaphotSystemId)
        {
            StartSessionGetResponse sessionDetails = this.StartGetSession(fromSetSnapshotSystemId, toSetSnapshotSystemId, fromVolumeSnaphotSystemId, toVolumeSnaphotSystemId);
            // Sized from BitsLength in the response, replacing any Bits the response object
            // carried.
            sessionDetails.VolumeBitmap.Bits = new byte[sessionDetails.BitsLength]; // Empty Bitmap Array

            var index = 0;
            var buffer = new byte[VolumeBitmapStoreConstants.TransmitterChunkSizeBytes];
            // A do-while runs at least once: with BitsLength 0, length is 0, the buffer becomes
            // empty and one GetData call for zero bytes is still made.
            do
            {
                var length = (int)Math.Min(sessionDetails.BitsLength - index, VolumeBitmapStoreConstants.TransmitterChunkSizeBytes);

                if (length < VolumeBitmapStoreConstants.TransmitterChunkSizeBytes)
                {
                    buffer = new byte[length];
                }

                // The buffer supplies only the chunk length; its contents are never read. The
                // returned array must hold at least buffer.Length bytes or Array.Copy throws, and
                // that throw sits outside GetData's error wrapping.
                Array.Copy(this.GetData(sessionDetails.SessionId, index, buffer.Length), 0, sessionDetails.VolumeBitmap.Bits, index, buffer.Length);
                index += buffer.Length;
            }
            while (index < sessionDetails.BitsLength);

            this.EndGetSession(sessionDetails.SessionId);

            return sessionDetails.VolumeBitmap;
        }

        /// <summary>
        /// Sends the snapshot detail and its bit count (-1 when there is no bitmap) and returns the
        /// session Guid used by SendData and EndSaveSession.
        /// </summary>
        private Guid StartSaveSession(VolumeSnapshotDetail volumeSnapshotDetail)
        {
            ServiceReturn<Guid> returnResponse = null;

            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(),
                    proxy =>
                    {
                        returnResponse = proxy.VolumeBitmapStoreStartSaveSession(volumeSnapshotDetail,
                            volumeSnapshotDetail.Bitmap != null ? volumeSnapshotDetail.Bitmap.Bits.Length : -1);
                    }, timeoutType: ServiceTimeoutType.Long);

                // returnResponse is set inside the callback, so the result check runs after
                // OpenConnection returns. The exception thrown here is caught below and replaced.
                if (returnResponse.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", returnResponse.ReturnResult));
                }

                return returnResponse.ReturnData;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Could not start save session", ex);
                // The error code tells which step failed; the original exception survives only in
                // the trace.
                throw new Exception("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_001");
            }
        }

        /// <summary>
        /// The response supplies the session id, the total bit length and the VolumeBitmap object
        /// that CalculateCombinedBitmap fills.
        /// </summary>
        private StartSessionGetResponse StartGetSession(string fromSetSnapshotSystemId, string toSetSnapshotSystemId, string fromVolumeSnaphotSystemId, string toVolumeSnaphotSystemId)
        {
            ServiceReturn<StartSessionGetResponse> returnResponse = null;

            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(),
                    proxy =>
                    {
                        returnResponse = proxy.VolumeBitmapStoreStartGetSession(fromSetSnapshotSystemId, toSetSnapshotSystemId, fromVolumeSnaphotSystemId, toVolumeSnaphotSystemId);
                    }, timeoutType: ServiceTimeoutType.Long);

                // Same pattern as the save session: the check runs after the callback, and any
                // exception here is replaced by code 002 below.
                if (returnResponse.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", returnResponse.ReturnResult));
                }

                return returnResponse.ReturnData;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Could not start get session. fromSetSnapshotSystemId: " + fromSetSnapshotSystemId + ", toSetSnapshotSystemId: " + toSetSnapshotSystemId + ", fromVolumeSnaphotSystemId: " + fromVolumeSnaphotSystemId + ", toVolumeSnaphotSystemId: " + toVolumeSnaphotSystemId, ex);
                throw new Exception("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_002");
            }
        }

        /// <summary>
        /// Unlike the start and get helpers, the result is checked inside the callback; an
        /// exception escaping OpenConnection is caught below and replaced by code 003.
        /// </summary>
        private void SendData(Guid id, byte[] bits, long offset, long length)
        {
            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(),
                    proxy =>
                    {
                        var returnResponse = proxy.VolumeBitmapStoreSendData(id, bits, offset, length);

                        if (returnResponse.ReturnResult != ServiceReturnResult.Success)
                        {
                            throw new InvalidOperationException(
                                string.Format("Call failed with result {0}", returnResponse.ReturnResult));
                        }
                    }, timeoutType: ServiceTimeoutType.Long);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Could not send data for Session ID: {0}, offset: {1}, length: {2}", id, offset, length), ex);
                throw new Exception("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_003");
            }
        }

        /// <summary>
        /// Returns the bytes for the range starting at index with the requested length, within the
        /// given get session.
        /// </summary>
        private byte[] GetData(Guid id, long index, long length)
        {
            ServiceReturn<byte[]> returnResponse = null;

            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(),
                    proxy =>
                    {
                        returnResponse = proxy.VolumeBitmapStoreGetData(id, index, length);
                    }, timeoutType: ServiceTimeoutType.Long);

                if (returnResponse.ReturnResult != ServiceReturnResult.Success)
                {
                    throw new InvalidOperationException(string.Format("Call failed with result {0}", returnResponse.ReturnResult));
                }

                return returnResponse.ReturnData;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Could not get data for Session ID: {0}, index: {1}, length: {2}", id, index, length), ex);
                throw new Exception("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_004");
            }
        }

        /// <summary>
        /// Closes the save session opened by StartSaveSession; a non-success result becomes error
        /// code 005.
        /// </summary>
        private void EndSaveSession(Guid id)
        {
            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(),
                    proxy =>
                    {
                        var returnResponse = proxy.VolumeBitmapStoreEndSaveSession(id);
                        if (returnResponse.ReturnResult != ServiceReturnResult.Success)
                        {
                            throw new InvalidOperationException(string.Format("Call failed with result {0}", returnResponse.ReturnResult));
                        }
                    }, timeoutType: ServiceTimeoutType.Long);

            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Could not end save session {0}", id), ex);
                throw new Exception("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_005");
            }
        }

        /// <summary>
        /// Closes the get session once all chunks are copied; a non-success result becomes error
        /// code 006.
        /// </summary>
        private void EndGetSession(Guid id)
        {
            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(),
                    proxy =>
                    {
                        ServiceReturn returnResponse = proxy.VolumeBitmapStoreEndGetSession(id);
                        if (returnResponse.ReturnResult != ServiceReturnResult.Success)
                        {
                            throw new InvalidOperationException(string.Format("Call failed with result {0}", returnResponse.ReturnResult));
                        }
                    }, timeoutType: ServiceTimeoutType.Long);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Could not end get session {0}", id), ex);
                throw new Exception("ALTERR_VOLUMEBITMAPSTORETRANSMITTER_006");
            }
        }
    }
}
