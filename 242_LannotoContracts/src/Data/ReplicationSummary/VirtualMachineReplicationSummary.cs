namespace Lannoto.Contracts.Data.ReplicationSummary
{
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Vmb.SharedContracts.Data.Cdp;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.HostManagement;
}
