/*
 * Opens a credentials SQLite database for migration. It can first copy the file into a "Migrate"
 * folder and work on the copy, then unprotects the file with machine-scope data protection and
 * opens a connection that callers use through CredentialsDbConn. Dispose undoes these steps in
 * reverse, so callers must dispose the helper to leave the file protected again.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Utilities.DataSerializers;
using System;
using System.Data;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Reflection;

namespace Lannoto.Services.OffsiteServer.Library.Helpers.V7Migrate {
	internal class V7MigrateCredentialsHelper : IDisposable {
		// Set to the entropy bytes the credentials store was protected with.
		private static readonly byte[] EntropyKey = new byte[16];

		public readonly bool FileIsUnProtected;
		private readonly ProtectedDataFileProtector protectedDataFileProtector;
		private readonly string credentialsPath;
		public readonly SQLiteConnection CredentialsDbConn;
		private readonly ILogProvider logger;
		private readonly bool tempLocation;
		private readonly string tempLocationFolder;
		public V7MigrateCredentialsHelper(ILogProvider logProvider, string credentialsDbPath, bool workInTempLocation = true) {
			// Assignment must come before any logging call.
			logger = logProvider;
			logger.Trace(this, MethodBase.GetCurrentMethod(),
				"Starting helper from " + credentialsDbPath);
			tempLocation = workInTempLocation;
			
			if (tempLocation) {
				// Goes two levels up, e.g. C:\A\B\creds.db gives C:\A, so the copy lands at
				// C:\A\Migrate\creds.db.
				var sourceParentFolder = Paths.GetDirectoryName(Paths.GetDirectoryName(credentialsDbPath));
				var targetDownstreamFolder = Paths.Combine(sourceParentFolder, "Migrate");
				FolderOp.Create(targetDownstreamFolder);
				this.tempLocationFolder = targetDownstreamFolder;
				var fileName = Paths.GetFileName(credentialsDbPath);
				var targetPath = Paths.Combine(targetDownstreamFolder, fileName);
				FileOp.SafeCopy(credentialsDbPath, targetPath, true);
				// From here on only the copy is unprotected, opened and later deleted, so the
				// source file is not touched.
				credentialsPath = targetPath;
			} else {
				credentialsPath = credentialsDbPath;
			}

			logger.Trace(this, MethodBase.GetCurrentMethod(),
				"Opening DB " + credentialsPath);

			// initialize
			var jsonSerializer = new JsonSerializer();
			
			protectedDataFileProtector = new ProtectedDataFileProtector(
				jsonSerializer,
				EntropyKey,
				DataProtectionScope.LocalMachine);

			// unprotect if not already unprotected
			protectedDataFileProtector.UnprotectFile(
				credentialsPath);
			// Set only after UnprotectFile returns, so Dispose knows the file must be protected
			// again.
			FileIsUnProtected = true;

			try {
				var builder = new SQLiteConnectionStringBuilder { DataSource = credentialsPath };
				CredentialsDbConn = new SQLiteConnection(builder.ConnectionString);
				CredentialsDbConn.ParseViaFramework = true;
				CredentialsDbConn.Open();
			} catch {
				// The caller gets no instance to dispose when the constructor throws, so cleanup
				// runs here before rethrowing.
				Dispose();
				throw;
			}

			logger.Trace(this, MethodBase.GetCurrentMethod(),
				"Opening DB " + credentialsPath);
		}

		public void Dispose() {
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Disposing");

			// The null check covers a Dispose call from the constructor before the connection was
			// assigned.
			if (CredentialsDbConn?.State == ConnectionState.Open)
			{
				CredentialsDbConn.Close();
			}

			if (FileIsUnProtected) {
				// reprotect if currently unprotected
				protectedDataFileProtector?.ProtectFile(credentialsPath);
			}

			// Deleting the folder removes the reprotected copy along with it.
			if (tempLocation) {
				FolderOp.Delete(tempLocationFolder);
			}
			logger.Trace(this, MethodBase.GetCurrentMethod(), "Disposed");
		}
	}
}
