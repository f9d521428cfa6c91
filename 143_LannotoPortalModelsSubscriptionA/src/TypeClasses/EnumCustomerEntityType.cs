namespace Lannoto.PortalModels.SubscriptionApi.TypeClasses
{
    /// <summary>
    /// Unk is 0, so an unset field reads as Unk.
    /// </summary>
    public enum EnumCustomerEntityType
    {
        Unk = 0,
        Alt = 1,
        Hor = 2,
        // Appended for the licensing provider (210), which names them.
        Undefined = 3,
        Organization = 4,
        Distributor = 5
    }
}
