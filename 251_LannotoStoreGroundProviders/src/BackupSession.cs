/*
 * Ties a backup operation's service session to this object's lifetime: the constructor opens it,
 * and Dispose closes it and clears the local temp folder only when the shared session context
 * reports success.
 */
using System;
using Lannoto.Common.Compression;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Core;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common;

namespace Lannoto.Store.Ground.Providers
{
	class BackupSession : EntitySession, IDisposable
	{
		private readonly ILocalFolderProvider _localFolderProvider;
		private IDisposable _operationServiceSession;

		public BackupSession(OperationServiceProvider operationServiceProvider, ILocalFolderProvider localFolderProvider, OperationSessionContext sessionContext)
			: base(sessionContext)
		{
			_localFolderProvider = localFolderProvider;
			// The service session opens at construction, so it is held for as long as this object
			// exists.
			_operationServiceSession = operationServiceProvider.StartBackupSession();
		}

		public void Dispose()
		{
			try
			{
				Tracer.Verbose("Disposing BackupSession", this, "Dispose");

				if (_operationServiceSession != null)
				{
					try
					{
						// On any status other than Success, the temp folder is left in place and
						// only the service session is closed.
						if (_sessionContext.OperationStatus == GroundLayerOperationStatus.Success)
						{
							_localFolderProvider.PurgeTempFolder();
						}
					}
					finally
					{
						// Disposed even when the purge throws, before the field is cleared.
						_operationServiceSession.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				// Errors from the purge or the session dispose are logged as a warning instead of
				// escaping Dispose.
				Tracer.Warn("Failed disposing BackupSession", ex, this, "Dispose");
			}
			finally
			{
				// Clearing the field makes a second Dispose call skip both the purge and the
				// session dispose.
				_operationServiceSession = null;
			}
		}
	}
}
