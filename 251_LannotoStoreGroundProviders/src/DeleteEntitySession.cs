/*
 * Holds an entity-retention service session opened at construction; Dispose clears the local temp
 * folder whatever the operation status, then closes that session, discarding errors from either
 * step.
 */
using System;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common;

namespace Lannoto.Store.Ground.Providers
{
	class DeleteEntitySession : EntitySession, IDisposable
	{
		private readonly ILocalFolderProvider _localFolderProvider;
		private IDisposable _operationServiceSession;

		public DeleteEntitySession(OperationServiceProvider operationServiceProvider, OperationSessionContext sessionContext, ILocalFolderProvider localFolderProvider)
			: base(sessionContext)
		{
			_localFolderProvider = localFolderProvider;
			// The session stays open until Dispose.
			_operationServiceSession = operationServiceProvider.StartEntityRetentionSession();
		}

		public void Dispose() 
		{
		    try
		    {
		        // Purge runs first; the service session is disposed afterwards even if it throws.
		        _localFolderProvider.PurgeTempFolder();
		    }
            catch
            { }
		    try
		    {
		        // Repeat Dispose calls are harmless here because the finally below nulls the
		        // field.
		        _operationServiceSession?.Dispose();
		    }
            catch
            { }
            finally
		    {
		        _operationServiceSession = null;
		    }
		}
	}
}
