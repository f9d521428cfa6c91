/*
 * Converts licensing update-check briefs into subscription API request models.
 * ToCheckForUpdateRequest copies the product version, translates the customer entity type through
 * Map and turns each license key brief into an identifier through ToLicenseKeyIdentifier.
 */
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Updates;
using Lannoto.PortalModels.SubscriptionApi.LicenseFunction;
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;
using System;
using System.Linq;
using CheckForUpdateRequest = Lannoto.PortalModels.SubscriptionApi.LicenseFunction.CheckForUpdateRequest;

namespace Lannoto.Providers.Licensing.Mappers
{
    public static class CheckForUpdateMapper
    {
        /// <summary>
        /// LINQ Select throws ArgumentNullException if LicenseKeys is null, and an empty key list
        /// yields an empty list; keys keep their input order.
        /// </summary>
        public static CheckForUpdateRequest ToCheckForUpdateRequest(this CheckForUpdateRequestBrief requestBrief)
        {
            return new CheckForUpdateRequest
            {
                ProductVersion = requestBrief.ProductVersion,
                CustomerEntity = Map(requestBrief.CustomerEntity),
                LicenseKeys = requestBrief.LicenseKeys.Select(c => c.ToLicenseKeyIdentifier()).ToList()
            };
        }

        public static LicenseKeyIdentifier ToLicenseKeyIdentifier(
            this LicenseKeyIdentifierBrief licenseKeyIdentifierBrief)
        {
            return new LicenseKeyIdentifier
            {
                UniqueID = licenseKeyIdentifierBrief.UniqueID,
                LicenseEdition = licenseKeyIdentifierBrief.LicenseEdition
            };
        }

        /// <summary>
        /// Matches each member explicitly, so adding a member to CustomerEntityType makes this
        /// throw until a case is added.
        /// </summary>
        public static EnumCustomerEntityType Map(CustomerEntityType customerEntityType)
        {
            switch (customerEntityType)
            {
                case CustomerEntityType.Undefined:
                    return EnumCustomerEntityType.Undefined;
                case CustomerEntityType.Organization:
                    return EnumCustomerEntityType.Organization;
                case CustomerEntityType.Distributor:
                    return EnumCustomerEntityType.Distributor;
                // Any other value, including an integer cast to the enum, fails here rather than
                // mapping to Undefined.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
