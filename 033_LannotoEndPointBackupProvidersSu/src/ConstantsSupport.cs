/*
 * Holds the fixed values the support provider reads. These are a fallback region code and the
 * edition sent with each support-information request, the two support endpoints and their API-key
 * header values, and default knowledge-base links, email addresses and phone numbers for when live
 * data can't be fetched.
 */
namespace Lannoto.EndPointBackup.Providers.Support
{
    using System.Collections.Generic;
    public class ConstantsSupport
    {
        public const string DefaultCultureCode = "US";
        public const string DefaultEdition = "APSB";

        public const string UrlHasInternetConnection = "https://stark.vendor.example/index.php/api/SupportInformation/CheckInternetConnection";
        public const string UrlRetrieveSupportInformation = "https://stark.vendor.example/index.php/api/SupportInformation/GetSupDatV2";

        public const string XApiKeyHasInternetConnection = "YOUR_SUPPORT_API_KEY";
        public const string XApiKeyRetrieveSupportInformation = "YOUR_SUPPORT_API_KEY";

        /// <summary>
        /// The fields are static readonly, so the references are fixed but the list contents are
        /// not, and the local fallback hands out these same list instances.
        /// </summary>
        public static readonly List<string> DefaultKBQs = new List<string>
        {
             "https://support.vendor.example/"
        };
        public static readonly List<string> DefaultEmailAddresses = new List<string>
        {
             "support@vendor.example"
        };
        public static readonly List<string> DefaultTelNumbers = new List<string>
        {
            "+44 (0) 20 0000 0000"
        };
    }
}
