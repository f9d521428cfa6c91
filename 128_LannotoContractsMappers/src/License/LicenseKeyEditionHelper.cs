/*
 * Turns a license edition into display text: UnlimitedPlus becomes "Unlimited Plus", and every
 * other value falls back to its plain enum name.
 */
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Mappers.License
{
    public static class LicenseKeyEditionHelper
    {
        public static string ToHrf(this LicenseKeyEdition licenseKeyEdition)
        {
            switch (licenseKeyEdition)
            {
                case LicenseKeyEdition.UnlimitedPlus: return "Unlimited Plus";
                default:
                    return licenseKeyEdition.ToString();
            }
        }
    }
}
