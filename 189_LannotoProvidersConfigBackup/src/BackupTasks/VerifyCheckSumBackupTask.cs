/*
 * Checks that the backup file was not altered by hashing it with MD5 and comparing the hash with
 * BakChecksum, which an earlier task must have set in the shared parameters. A mismatch or any
 * error while reading is logged and rethrown, so the task stops and the completion trace is not
 * written.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;

using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using Lannoto.Base.Streams;

namespace Lannoto.Providers.Config.Backup.BackupTasks
{
	public class VerifyCheckSumBackupTask : IConfigBackupTask
	{
		public string Name { get; set;}
		
		public VerifyCheckSumBackupTask()
		{
			Name = "VerifyCheckSum";
		}
		
		public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log)
		{
			log.Trace(this, MethodBase.GetCurrentMethod(),$"Task: {Name} started >>>");
			var parms = taskParams as ConfigBackupParameters;
			if (parms == null)
			{
				throw new ArgumentException("no previous results");
			}
			
			if (parms.BakChecksum == null)
			{
				throw new ArgumentNullException(nameof(parms.BakChecksum));
			}
			
			log.Trace(this, MethodBase.GetCurrentMethod(), $"BakFileName: {parms.BakFullFileName}");
			try
			{
				using (var md5 = System.Security.Cryptography.MD5.Create())
				{	
					byte[] newChecksum = null;			
					// The file is opened read-only and shares read access, so other readers are
					// not blocked while the hash is computed.
					using (var bakFileStream = new CompatibleFileStream(parms.BakFullFileName, FileMode.Open, FileAccess.Read, FileShare.Read, log)) 
					{
						newChecksum = md5.ComputeHash(bakFileStream);
					}
					log.Trace(this, MethodBase.GetCurrentMethod(), $"Hash received file: {BitConverter.ToString(newChecksum)}");
					// Any nonzero result means the stored and new byte arrays differ.
					if (Lannoto.Common.Core.Collections.ByteArray.Comparer.Compare(parms.BakChecksum, newChecksum) != 0)
					{
						log.Trace(this, MethodBase.GetCurrentMethod(), "CHECKSUMS MISMATCH!!!!");
						throw new InvalidOperationException("Checksums do not match");
					}
				}
			}
			catch (Exception ex)
			{
				log.Trace(this, MethodBase.GetCurrentMethod(), ex);
				// A bare throw keeps the original stack trace for the caller.
				throw;
			}

			log.Trace(this, MethodBase.GetCurrentMethod(),$"Task: {Name} completed <<<");
		}

	}
}
