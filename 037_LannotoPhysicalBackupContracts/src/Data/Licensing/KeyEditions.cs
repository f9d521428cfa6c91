namespace Lannoto.PhysicalBackup.Contracts.Data.Licensing
{
    /// <summary>
    /// Members are implicitly numbered, so their order fixes the values.
    /// </summary>
    public enum KeyEditions
    {
        LANNOTO_PHYSICALBACKUP,
        LANNOTO_PHYSICALBACKUP_MSP,
        LANNOTO_PHYSICALBACKUP_UNKNOWN,
        LANNOTO_PHYSICALBACKUP_TRIAL,
        // Names the licence checks of the service, console and error reporter use.
        Mssp = LANNOTO_PHYSICALBACKUP_MSP,
        Evaluation = LANNOTO_PHYSICALBACKUP_TRIAL,
        Free,
        Expired,
        Subscription,
        Pro,
        Standard,
        Enterprise
    }
}
