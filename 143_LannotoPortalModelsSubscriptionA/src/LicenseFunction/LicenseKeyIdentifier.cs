namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class LicenseKeyIdentifier
    {
        public string UniqueID { get; set; }

        /// <summary>
        /// Edition is a string here, not the RentevanEditions enum.
        /// </summary>
        public string LicenseEdition { get; set; }
    }
}
