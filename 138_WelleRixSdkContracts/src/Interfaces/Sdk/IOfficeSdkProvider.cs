/*
 * Groups the Office SDK surfaces: platform region lookups plus one interface per Office workload,
 * all from the Office API namespace, covering mail, archive mailboxes and similar areas.
 */
using WelleRix.Sdk.Contracts.Interfaces.Api.Office;
using WelleRix.Sdk.Contracts.Interfaces.Platform;

namespace WelleRix.Sdk.Contracts.Interfaces.Sdk
{
    public interface IOfficeSdkProvider
    {
        public IPlatformRegions PlatformRegions { get; }
        public IMail Mail { get; }
        public ISharePoint SharePoint { get; }
        public IOneDrive OneDrive { get; }
        public ITeamwork Teamwork { get; }
        public IPlanner Planner { get; }
        public IOneNote OneNote { get; }
        public IInPlaceArchiveMailbox InPlaceArchiveMailbox { get; }
        public IEntra Entra { get; }
    }
}
