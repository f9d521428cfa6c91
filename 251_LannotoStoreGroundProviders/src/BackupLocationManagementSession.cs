/*
 * Holds a session context and a location operation descriptor that are given at construction, and
 * exposes the context through the ISession property.
 */
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Ground.Providers
{
	class BackupLocationManagementSession : ISession
	{
		private readonly SessionContext _sessionContext;
		private readonly LocationOperationDescriptor _sessionDescriptor;

		public BackupLocationManagementSession(SessionContext sessionContext, LocationOperationDescriptor sessionDescriptor)
		{
			_sessionContext = sessionContext;
			_sessionDescriptor = sessionDescriptor;
		}

		public SessionContext SessionContext
		{
			get { return _sessionContext; }
		}
	}
}
