/*
 * Holds the fallback contact details, plus the endpoints, API keys and request values that
 * SupportProvider uses when it calls the remote support-information service. The three default
 * lists are returned when that service is unreachable or gives no answer.
 */
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Providers.Support
{
    public class ConstantsSupport
    {
        /// <summary>
        /// Static readonly fixes only the list references; the contents of these lists can still be
        /// changed through any holder of them.
        /// </summary>
        public static readonly List<string> DefaultKBQs = new List<string> { "https://support.vendor.example/" };
        public static readonly List<string> DefaultEmailAddresses = new List<string> { "support@vendor.example" };
        public static readonly List<string> DefaultTelNumbers = new List<string> { "+44 (0) 20 0000 0000" };

        /// <summary>
        /// Sent as the country code when the current culture's region cannot be resolved.
        /// </summary>
        public const string DefaultCultureCode = "US";
        public const string DefaultEdition = "APSB";
        public const string UrlHasInternetConnection = @"https://api.vendor.example/index.php/api/SupportInformation/CheckInternetConnection";
        public const string UrlRetrieveSupportInformation = @"https://api.vendor.example/index.php/api/SupportInformation/GetSupDatV2";
        public const string XApiKeyHasInternetConnection = "<SUPPORT_INFORMATION_API_KEY>";
        public const string XApiKeyRetrieveSupportInformation = "<SUPPORT_INFORMATION_API_KEY>";
}
}
