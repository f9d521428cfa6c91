/*
 * Declares retrieval of support statistics and of live chat information, the latter chosen by
 * license key edition.
 */
using Lannoto.Contracts.Data.Support;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Support
{
    public interface ISupportProvider
    {
        List<SupportStatistic> RetrieveSupportStatistics();
        LiveChat RetrieveLiveChatInformation(LicenseKeyEdition licenseKeyEdition);
    }
}
