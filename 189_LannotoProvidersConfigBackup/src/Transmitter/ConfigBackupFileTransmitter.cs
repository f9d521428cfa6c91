/*
 * Serves config backup files from the profile's config backup folder in chunks, keeping an open
 * read stream for each download session. StartDownloadSession checks the name, opens the file and
 * registers it under a new Guid. GetData reads any byte range from that stream, and
 * EndDownloadSession disposes the stream and drops the session. The downloadSessions dictionary is
 * guarded by its own lock, and each session object is locked separately while its stream is in
 * use. Sessions idle for FileTransmitterSessionStaleHours or longer are disposed whenever a
 * session starts or ends, and CloseAndCleanup disposes all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Config.Backup.Transmitter.Data;

namespace Lannoto.Providers.Config.Backup.Transmitter
{
	public class ConfigBackupFileTransmitter : IConfigBackupFileTransmitter
	{
		#region Fields
		private readonly IProfileFolderProvider profileFolderProvider;
		private readonly ILogProvider logger;
		/// <summary>
		/// Maps each session id to its open stream and last activity time; every access takes a
		/// lock on this dictionary.
		/// </summary>
		private readonly Dictionary<Guid, ConfigBackupFileTransitDetails> downloadSessions = new Dictionary<Guid, ConfigBackupFileTransitDetails>();
		#endregion

		public ConfigBackupFileTransmitter(IProfileFolderProvider profileFolderProvider, ILogProvider logger)
		{
			if (profileFolderProvider == null)
			{
				throw new ArgumentNullException("profileFolderProvider");
			}
			if (logger == null)
			{
				throw new ArgumentNullException("logger");
			}
			this.profileFolderProvider = profileFolderProvider;
			this.logger = logger;
		}

		public Guid StartDownloadSession(string fileName)
		{
			logger.Trace(this, MethodBase.GetCurrentMethod(), ">> " + fileName);

			CleanOldSessions();

			var filePath = Paths.Combine(profileFolderProvider.ConfigBackupPath, fileName);
			// Rejects a name that resolves outside the backup folder, for example one with ..
			// segments, before any file is opened.
			if (!IsInsideFolder(profileFolderProvider.ConfigBackupPath, filePath))
			{
				throw new UnauthorizedAccessException(String.Format("File is outside the config backup folder: {0}", fileName));
			}
			if (!FileOp.Exists(filePath))
			{
				throw new FileNotFoundException(filePath);
			}

			Guid downloadSessionId = Guid.NewGuid();
			var transitDetails = new ConfigBackupFileTransitDetails()
			{
				FileName = fileName,
				FilePath = filePath,
				LastActivity = DateTime.UtcNow,
				ZipStream = new CompatibleFileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, logger)
			};

			lock (downloadSessions)
			{
				downloadSessions.Add(downloadSessionId, transitDetails);
			}

			logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("SessionCreated: {0}", downloadSessionId));

			logger.Trace(this, MethodBase.GetCurrentMethod(), "<< " + fileName);

			return downloadSessionId;
		}

		public GetFileChunkReturn GetData(Guid id, long offset, long length)
		{
			ConfigBackupFileTransitDetails sessionDetails;

			lock (downloadSessions)
			{
				if (!downloadSessions.TryGetValue(id, out sessionDetails))
				{
					throw new KeyNotFoundException(String.Format("Session does not exist: {0}", id));
				}
			}

			// The dictionary lock is released before this one is taken, so other sessions can be
			// served during this read. Locking the session keeps Seek and Read on one stream from
			// interleaving.
			lock (sessionDetails)
			{
				// mark ourselves as still valid so we dont remove this
				sessionDetails.LastActivity = DateTime.UtcNow;

				// Calcuate how much data we have more
				long desiredDataLength = length;
				// Clamps the request to the end of the file. With a 20000-byte file, offset 16384
				// and length 8192, 3616 bytes are returned. An offset at or past the end yields a
				// zero-length chunk, which ends the download loop in ConfigBackupFileDownload.
				if (offset + length > sessionDetails.ZipStream.Length)
				{
					desiredDataLength = sessionDetails.ZipStream.Length - offset;
				}

				// Return chunk
				if (desiredDataLength > 0)
				{
					byte[] returnData = new byte[desiredDataLength];
					sessionDetails.ZipStream.Seek(offset, SeekOrigin.Begin);
					sessionDetails.ZipStream.Read(returnData, 0, (int)desiredDataLength);
					return new GetFileChunkReturn { Data = returnData, DataSize = desiredDataLength };
				}
				else
				{
					return new GetFileChunkReturn { Data = new byte[0], DataSize = 0 };
				}
			}
		}

		public void EndDownloadSession(Guid id)
		{
			logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format(">> {0}", id));

			CleanOldSessions();

			lock (downloadSessions)
			{
				ConfigBackupFileTransitDetails sessionDetails;
				if (!downloadSessions.TryGetValue(id, out sessionDetails))
				{
					throw new KeyNotFoundException(String.Format("Session does not exist: {0}", id));
				}
				// Locks are taken in the order dictionary, then session, as in CloseAndCleanup. A
				// GetData that already holds the session lock therefore finishes its read before
				// the stream is disposed.
				lock (sessionDetails)
				{
					// last use, so it can be removed
					sessionDetails.LastActivity = DateTime.UtcNow;
					sessionDetails.ZipStream.Dispose();
					downloadSessions.Remove(id);
				}
			}

			logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Session {0} has been removed", id));
			logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("<< {0}", id));
		}



		public void CloseAndCleanup()
		{
			lock (downloadSessions)
			{
				foreach (var item in new Dictionary<Guid, ConfigBackupFileTransitDetails>(downloadSessions)) //new dictionary so we dont have a loop conflict when removing
				{
					lock (item.Value)
					{
						// last use, so it can be removed
						item.Value.LastActivity = DateTime.UtcNow;
						item.Value.ZipStream.Dispose();
						downloadSessions.Remove(item.Key);
					}
				}
			}
		}

		/// <summary>
		/// Compares full absolute paths, ignoring case. The separator appended to the base stops a
		/// sibling folder named Backups2 from matching a base named Backups. An empty base falls
		/// back to the current directory.
		/// </summary>
		private static bool IsInsideFolder(string baseFolder, string filePath)
		{
			string fullBase = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(filePath);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		private void CleanOldSessions()
		{
			lock (downloadSessions)
			{
				// ToList takes a snapshot so that entries can be removed inside the loop. With the
				// 2-hour setting, a session untouched for 2 hours or more is disposed, and later
				// calls for its id throw KeyNotFoundException.
				foreach (var item in downloadSessions.Where(x => DateTime.UtcNow.Subtract(x.Value.LastActivity).TotalHours >= TaskParams.Constants.FileTransmitterSessionStaleHours).ToList())
				{
					item.Value.ZipStream.Dispose();
					downloadSessions.Remove(item.Key);
					logger.Trace(this, MethodBase.GetCurrentMethod(), String.Format("Removed old unused entry {0} :: {1}", item.Key, item.Value.FilePath));
				}
			}
		}
	}
}
