/*
 * Downloads a config backup file from the agent service in fixed-size chunks into a new local
 * file. DownloadFile drives the sequence: StartSession gets a session id, GetFileData is called
 * again and again with a growing offset, and EndSession releases the session. Each helper opens
 * its own connection through the proxy helper, using the default connection details. On failure
 * each helper logs the exception and throws a plain Exception that carries only an error code, so
 * the original exception survives only in the trace log.
 */
using System;
using System.IO;
using System.Reflection;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.CustomAuth.Interface;

namespace Lannoto.Providers.Config.Backup.Transmitter
{
	public class ConfigBackupFileDownload : IConfigBackupFileDownload
	{
		private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
		private readonly IConnectionManager connectionManager;
		/// <summary>
		/// Both dependencies are required, so a null argument fails here rather than at the first
		/// download.
		/// </summary>
		public ConfigBackupFileDownload(IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper, IConnectionManager connectionManager)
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
		}
		public void DownloadFile(string fileName, string destinationPath, ILogProvider logProvider)
		{
			// 1. Prepare server for transfer
			// 2. Get chunks
			// 3. Write chunks
			// 4. Close connection

			Guid fileIdentifier = StartSession(fileName, logProvider);
			// With FileMode.CreateNew the call throws an IOException if destinationPath already
			// exists, rather than overwriting it.
			using (CompatibleFileStream outputFile = new CompatibleFileStream(destinationPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, logProvider))
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting file transfer");

				int currentIndex = 0;
				GetFileChunkReturn chunkData;
				// The loop stops at the first chunk shorter than the chunk size. For a 20000-byte
				// file with 8192-byte chunks, it reads 8192, then 8192, then 3616 bytes and stops.
				// For a file of exactly 16384 bytes, a third request returns 0 bytes, which writes
				// nothing and ends the loop.
				do
				{
					// The offset advances only by the bytes actually received, so a shortened last
					// chunk still lands at the right position.
					chunkData = GetFileData(fileIdentifier, currentIndex, TaskParams.Constants.FileTransmitterChunkSizeBytes, logProvider);
					// Rejects a chunk whose reported size disagrees with its payload, which would
					// otherwise shift the offset of every later chunk.
					if (chunkData.Data.Length != chunkData.DataSize)
					{
						throw new InvalidOperationException(string.Format("Received data length {0} does not match expected {1}", chunkData.Data.Length, chunkData.DataSize));
					}
					if (chunkData.Data.Length > 0)
					{
						outputFile.Seek(currentIndex, SeekOrigin.Begin);
						outputFile.Write(chunkData.Data, 0, chunkData.Data.Length);
						currentIndex += chunkData.Data.Length;
					}
				} while (chunkData.Data.Length >= TaskParams.Constants.FileTransmitterChunkSizeBytes);
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), "File transfer complete");
			}
			// Reached only after the output file is closed and every chunk has succeeded; an
			// exception earlier skips it.
			EndSession(fileIdentifier, logProvider);
		}

		private Guid StartSession(string fileName, ILogProvider logProvider)
		{
			logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting session");
			ServiceReturn<Guid> sessionResult = null;
			try
			{
				// The lambda runs inside the opened connection and stores the reply in
				// sessionResult, which is checked only after OpenConnection returns.
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), proxy =>
				{
					sessionResult = proxy.ConfigBackupStartDownloadSession(fileName);
				});
				if (sessionResult.ReturnResult != ServiceReturnResult.Success)
				{
					throw new InvalidOperationException(string.Format("Call failed with result {0}", sessionResult.ReturnResult));
				}
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Session started");
				return sessionResult.ReturnData;
			} catch (Exception ex)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Could not start config backup download session", ex);
				throw new Exception("ALTERR_CONFIGBACKUPDOWNLOAD_001");
			}
		}

		private void EndSession(Guid id, ILogProvider logProvider)
		{
			logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Ending session");
			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), proxy =>
				{
					var result = proxy.ConfigBackupEndDownloadSession(id);
					// Unlike the other helpers, this one checks the result inside the lambda, so a
					// failure comes out of OpenConnection and lands in the catch below.
					if (result.ReturnResult != ServiceReturnResult.Success)
					{
						throw new InvalidOperationException(string.Format("Call failed with result {0}", result.ReturnResult));
					}
				});
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Session ended");
			} catch (Exception ex)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not end config backpu download session {0}", id), ex);
				throw new Exception("ALTERR_CONFIGBACKUPDOWNLOAD_002");
			}
		}

		/// <summary>
		/// index is the byte offset into the remote file and length is the most bytes wanted. The
		/// returned chunk may be shorter, or empty at the end of the file.
		/// </summary>
		private GetFileChunkReturn GetFileData(Guid id, long index, long length, ILogProvider logProvider)
		{
			ServiceReturn<GetFileChunkReturn> getDataResult = null;
			try
			{
				agentCustomAuthProxyHelper.OpenConnection(connectionManager.GetDefaultConnectionDetails(), proxy =>
				{
					getDataResult = proxy.ConfigBackupGetData(id, index, length);
				});
				if (getDataResult.ReturnResult != ServiceReturnResult.Success)
				{
					throw new InvalidOperationException(string.Format("Call failed with result {0}", getDataResult.ReturnResult));
				}
				return getDataResult.ReturnData;
			} catch (Exception ex)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not get data for Session ID: {0}, index: {1}, length: {2}", id, index, length), ex);
				throw new Exception("ALTERR_CONFIGBACKUPDOWNLOAD_003");
			}
		}
	}
}
