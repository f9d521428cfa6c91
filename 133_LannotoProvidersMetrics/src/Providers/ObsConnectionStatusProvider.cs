using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.MspClient;

namespace Lannoto.Providers.Metrics.Providers
{
    /// <summary>
    /// Responsible for retreiving status detail about OBS.
    /// </summary>
    internal sealed class ObsConnectionStatusProvider
    {
         /// <summary>
         /// Maps the status of an MSP based on the provided MSP details.
        /// </summary>
        /// <param name="mspDetails">The details of the MSP, including management status and details of customer entity.</param>
        /// <returns>The corresponding customer entity type.</returns>
        public CustomerEntityType Map(MspDetails mspDetails)
        {
            // No MSP details means the agent is not connected to any management, which is reported
            // as Unmanaged.
            if (mspDetails == null)
                return CustomerEntityType.Unmanaged;
            // Only an explicit false yields DirectCustomer; any other value is treated as
            // MSP-managed.
            if (mspDetails.ManagedByVellaRel == false)
                return CustomerEntityType.DirectCustomer;
            return CustomerEntityType.MspCustomer;
        }
        
    }
}
