using Lannoto.Store.Contracts.Operations.Maintenance;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// This interface serve the cleanup service when optimizing PPFs in a realm
    /// </summary>
    public interface IRealmPPFOptimizer
    {
        /// <summary>
        /// This has to work in a complete sync with the terminology service,
        /// and also uses the lock communication channel
        /// </summary>
        void OptimizePPFs();
        /// <summary>
        /// Summary of the last optimization run, used for maintenance metrics reporting.
        /// </summary>
        IMaintenanceOperationSummary OperationSummary { get; }
    }
}
