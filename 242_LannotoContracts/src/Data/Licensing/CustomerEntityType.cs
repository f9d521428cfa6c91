namespace Lannoto.Contracts.Data.Licensing
{
    /// <summary>
    /// Unknown = 0 is the unset value.
    /// </summary>
    public enum CustomerEntityType
    {
        Unknown,
        Lannoto,
        Hornet,
        // Appended for the licensing provider (210), which names them.
        Standard,
        NonMSP,
        Undefined,
        Organization,
        Distributor,
        // Appended for the metrics provider (133), which names them.
        Unmanaged,
        DirectCustomer,
        MspCustomer
    }
}
