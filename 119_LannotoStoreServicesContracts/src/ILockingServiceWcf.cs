using System.ServiceModel;

namespace Lannoto.Store.Services.Contracts
{
    /// <summary>
    /// The locking service's contract on the wire: a term, its heartbeat and the lock calls, like
    /// the operation and dedup services'.
    /// </summary>
    [ServiceContract(Name = "SBL3.LockingService", Namespace = "http://vellarel.com/pdc/products/sbl/wcf",
        SessionMode = SessionMode.Required)]
    public interface ILockingServiceWcf : ILockingServiceCoreWcf, ITermControl, IHeartBeat
    {
    }
}
