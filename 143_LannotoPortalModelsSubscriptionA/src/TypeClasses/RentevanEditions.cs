namespace Lannoto.PortalModels.SubscriptionApi.TypeClasses
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no edition.
    /// </summary>
    public enum RentevanEditions
    {
        Standard = 1,
        Unlimited = 2,
        UnlimitedPlus = 3,
        // Appended for the licensing provider (210), which names them.
        Enterprise = 4,
        EnterprisePlus = 5,
        Cloud = 6,
        // Appended for the profile migration (156), which names them.
        Professional = 7,
        Ultimate = 8
    }
}
