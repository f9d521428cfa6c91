using System;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using WelleRix.Contracts.Dto;
using Lannoto.Base.Utilities;
using Lannoto.Providers.History.Summary;

namespace Lannoto.Providers.History.Summary.Helpers
{
    /// <summary>
    /// Arguments used for the ManuallySynchronizeSubscriptionLicensingData event.
    /// </summary>
    public class SubscriptionLicenseSyncEventArgs : EventArgs
    {
        /// <summary>
        /// The cloud license identifier.
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// Initializes the subscription license event args.
        /// </summary>
        /// <param name="licenseKey">The cloud license identifier.</param>
        public SubscriptionLicenseSyncEventArgs(string licenseKey)
        {
            // The key is stored as given, with no check for null or empty; handlers receiving
            // these arguments must cope with either. The setter is public, so a handler can
            // replace the key after construction and later handlers see the new value.
            this.LicenseKey = licenseKey;
        }
    }
}
