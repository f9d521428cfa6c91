/*
 * Groups the CMC API into five read-only sections: access, billing, infrastructure, licensing and
 * reporting.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api;



namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    public interface ICmcClient
    {
        IAccess Access { get; }
        IBilling Billing { get; }
        IInfrastructure Infrastructure { get; }
        ILicensing Licensing { get; }
        IReporting Reporting { get; }
    }
}
