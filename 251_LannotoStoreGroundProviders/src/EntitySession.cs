/*
 * Base session for entity operations that stores a required operation context and exposes it as
 * the ISession context.
 */
using System;
using Lannoto.Common.Error;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Ground.Providers
{
    class EntitySession : ISession
    {
        protected readonly OperationSessionContext _sessionContext;
        public SessionContext SessionContext => _sessionContext;

        public EntitySession(OperationSessionContext sessionContext)
        {
            // A null context is rejected at construction, so derived sessions such as
            // BackupSession read _sessionContext without null checks.
            this._sessionContext = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));
        }
    }
}
