/*
 * Groups the MPM SDK surfaces: platform regions, plus the notification, report, MPM and billing
 * interfaces from the Mpm API namespace.
 */
using WelleRix.Sdk.Contracts.Interfaces.Api.Mpm;
using WelleRix.Sdk.Contracts.Interfaces.Platform;

namespace WelleRix.Sdk.Contracts.Interfaces.Sdk
{
    public interface IMpmSdkProvider
    {
        public IPlatformRegions PlatformRegions { get; }
        public INotification Notification { get; }
        public IReport Report { get; }
        public IMpm Mpm { get; }
        public IBilling Billing { get; }
    }
}
