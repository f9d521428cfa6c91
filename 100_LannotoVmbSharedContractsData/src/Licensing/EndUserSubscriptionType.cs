namespace Lannoto.Vmb.SharedContracts.Data.Licensing
{
    /// <summary>
    /// Not a data contract; Unknown is 0.
    /// </summary>
    public enum EndUserSubscriptionType
    {
        Unknown = 0,
        Rentevan = 1,
        PerHost,
        // Appended for the licensing provider (210), which names them.
        PerVM
    }
}
