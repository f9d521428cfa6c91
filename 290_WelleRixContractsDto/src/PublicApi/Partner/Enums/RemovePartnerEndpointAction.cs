/*
 * Whether removing a partner endpoint keeps or deletes its backup data.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Partner.Enums
{
    public enum RemovePartnerEndpointAction
    {
        KeepBackupData,
        RemoveBackupData,
    }
}
