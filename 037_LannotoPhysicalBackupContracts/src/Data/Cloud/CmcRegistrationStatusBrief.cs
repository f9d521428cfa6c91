/*
 * CMC registration state: the MSP and its customers, plus the current connection state.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    public class CmcRegistrationStatusBrief
    {
        public PhysicalServerMspDetailsBrief MspDetails { get; set; }

        public CmcConnectionState CmcConnectionState { get; set; }
    }
}
