using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using Lannoto.Contracts.Data.Support;
using Lannoto.Contracts.Interfaces.Support;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Newtonsoft.Json;

namespace Lannoto.Services.Agent.Worker
{
    /// <summary>
    /// Support statistics and live chat details for the web page (LiveChatController). They come
    /// from the support portal named by the app setting "supportPortalUrl" (empty by default);
    /// without it, or when the portal can't be reached, the engine answers with what it knows
    /// locally: no statistics, live chat unavailable (NoInternetConnection when the fetch failed).
    /// </summary>
    public class SupportProvider : ISupportProvider
    {
        private readonly string portalUrl;

        public SupportProvider(bool testing)
        {
            portalUrl = testing ? null : ConfigurationManager.AppSettings["supportPortalUrl"];
        }

        public List<SupportStatistic> RetrieveSupportStatistics()
        {
            if (string.IsNullOrWhiteSpace(portalUrl))
            {
                return new List<SupportStatistic>();
            }

            var response = Fetch<SupportStatisticsResponse>("statistics");
            return response?.Data ?? new List<SupportStatistic>();
        }

        public LiveChat RetrieveLiveChatInformation(LicenseKeyEdition licenseKeyEdition)
        {
            if (string.IsNullOrWhiteSpace(portalUrl))
            {
                return new LiveChat { Enabled = false, Status = LiveChatStatus.Unavailable };
            }

            var response = Fetch<SupportInfoResponse>("livechat?edition=" + (int)licenseKeyEdition);
            if (response?.Data == null)
            {
                return new LiveChat { Enabled = false, Status = LiveChatStatus.NoInternetConnection };
            }

            return new LiveChat
            {
                Enabled = true,
                Status = LiveChatStatus.Available,
                PhoneNumbers = response.Data.TelNumbers ?? new List<string>(),
                Emails = response.Data.EmailAddresses,
                KbLinks = response.Data.KBQs,
                TimeZone = response.Data.SupportDaysInfo?.TimeZone
            };
        }

        private T Fetch<T>(string path) where T : class
        {
            try
            {
                using (var client = new WebClient())
                {
                    return JsonConvert.DeserializeObject<T>(client.DownloadString(portalUrl.TrimEnd('/') + "/" + path));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
