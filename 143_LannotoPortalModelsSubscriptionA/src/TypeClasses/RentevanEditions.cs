namespace Lannoto.PortalModels.SubscriptionApi.TypeClasses
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no edition.
    /// </summary>
    public enum RentevanEditions
    {
        Standard = 1,
        Unlimited = 2,
        UnlimitedPlus = 3
    }
}
