using System;
using System.Globalization;
using System.Resources;
using System.Web.Security;
using WelleRix.Contracts.Dto.Constants;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Helpers
{
    public static class Utilities
    {
        public static string ProductName { get; set; }

        // Dates on the console read the same whatever the server's culture.
        public static CultureInfo CultureInfoFormatting = new CultureInfo("en-GB");

        /// <summary>
        /// Removes one occurrence of the suffix; a null input or suffix returns the input unchanged.
        /// </summary>
        public static string TrimEnd(this string input, string suffixToRemove)
        {
            if (input != null && suffixToRemove != null && input.EndsWith(suffixToRemove))
            {
                return input.Substring(0, input.Length - suffixToRemove.Length);
            }
            return input;
        }

        /// <summary>
        /// "Sun, 07 Mar 2021 14:05"; foolProof gives "2021-03-07 14:05:09", fileNameFriendly
        /// "07-03-2021 14h05m9" and restoreFriendly "2021-03-07 14-05". Null gives nullText.
        /// </summary>
        public static string FormatDateTime(DateTime? dateTime, string nullText, bool fileNameFriendly = false, bool foolProof = false, bool restoreFriendly = false)
        {
            if (dateTime == null)
            {
                return nullText;
            }
            var dt = dateTime.Value;
            if (foolProof)
            {
                return string.Format("{0}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            }
            if (fileNameFriendly)
            {
                return string.Format("{0:00}-{1:00}-{2} {3:00}h{4:00}m{5}", dt.Day, dt.Month, dt.Year, dt.Hour, dt.Minute, dt.Second);
            }
            if (restoreFriendly)
            {
                return string.Format("{0}-{1:00}-{2:00} {3:00}-{4:00}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute);
            }
            return dt.ToString("ddd, dd MMM yyyy HH:mm", CultureInfoFormatting);
        }

        /// <summary>
        /// The resource text for a key, with [%PRODUCTNAME%] replaced; a missing key or a failed
        /// lookup gives the key itself.
        /// </summary>
        public static string GetResource(Type resourceType, string resourceKey)
        {
            try
            {
                var s = new ResourceManager(resourceType).GetString(resourceKey);
                if (s == null)
                {
                    return resourceKey;
                }
                return s.Replace("[%PRODUCTNAME%]", ProductName ?? string.Empty);
            }
            catch (Exception)
            {
                return resourceKey;
            }
        }

        public static string GenerateUserPassword()
        {
            // Membership.GeneratePassword throws if the length is outside 1 to 128 or the minimum
            // count of non-alphanumeric characters is greater than the length.
            return Membership.GeneratePassword((int)WelleRix.Contracts.Dto.Constants.Constants.AgentPasswordLength, (int)WelleRix.Contracts.Dto.Constants.Constants.AgentPasswordMinNonAlpaNumericCharacters);
        }
    }
}
