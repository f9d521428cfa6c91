/*
 * Declares the disposable session contract shared by replication source managers: start a session,
 * wait for it to end with a result and caller error, and read error state.
 */
using Lannoto.Contracts.Data.Messages;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Contracts.Interfaces.Replication
{
    public interface IVmReplicationSourceManagerBase : IDisposable
    {
        void StartSession();

        BaseResult WaitForReplicationSessionToEnd(BaseResult result, ErrorMessage callerError, bool CloseAosSession = true);

        bool ErrorOccured { get; }

        Exception FirstErrorOccured { get; }

        bool IsVmAttachedError { get; } 

        bool IsFirstVersion();
    }
}
