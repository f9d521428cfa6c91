/*
 * Gathers support contact details and support statistics over HTTP. GetInstance lazily builds one
 * shared provider, and the constructor can swap the statistics endpoint and key for values from a
 * configuration override. RetrieveLiveChatInformation first probes connectivity with
 * HasInternetConnection. It then either posts the region code and edition to the
 * support-information endpoint or uses the built-in defaults, and copies emails, phone numbers and
 * knowledge-base links into a LiveChat result. The retrieval and check methods catch exceptions,
 * log them and return null or false, except the TLS check, which returns true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data.Overrides;
using Lannoto.EndPointBackup.Contracts.Data.Support;
using Lannoto.EndPointBackup.Common;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Lannoto.EndPointBackup.Providers.Support
{
    public class SupportProvider : BaseComponent
    {
        /// <summary>
        /// Lock object used only for the double-checked creation in GetInstance.
        /// </summary>
        private static readonly object supportProviderLock = new object();
        /// <summary>
        /// Holds the singleton instance of the <see cref="SupportProvider"/> class.
        /// </summary>
        private static SupportProvider supportProviderinstance;

        /// <summary>
        /// These defaults stay in force unless the constructor finds an override with both a URL
        /// and a key.
        /// </summary>
        private string supportStatisticsXApiKey = "YOUR_SUPPORT_STATISTICS_API_KEY";
        private string supportStatisticsUrl = "https://portal.vendor.example/prodextweb/api/SupportFeatures/GetSupportFeatures";

        public SupportProvider()
            : base("Support")
        {
            var configurationOverride = Utilities.GetConfigurationOverride();

            // Both values must be non-blank. If only one is set, neither is replaced, so an
            // override URL is never sent with the default key or the reverse.
            if (configurationOverride != null &&
                !string.IsNullOrWhiteSpace(configurationOverride.UrlSupportStatistics) &&
                !string.IsNullOrWhiteSpace(configurationOverride.XApiKeySupportStatistics))
            {
                this.supportStatisticsXApiKey = configurationOverride.XApiKeySupportStatistics;
                this.supportStatisticsUrl = configurationOverride.UrlSupportStatistics;
            }
        }

        /// <summary>
        /// The first null test skips the lock once the instance exists. The second test, inside the
        /// lock, stops two threads that both saw null from each building a provider.
        /// </summary>
        public static SupportProvider GetInstance()
        {
            if (SupportProvider.supportProviderinstance == null)
            {
                lock (supportProviderLock)
                {
                    if (SupportProvider.supportProviderinstance == null)
                    {
                        SupportProvider.supportProviderinstance = new SupportProvider();
                    }
                }
            }

            return SupportProvider.supportProviderinstance;
        }

        public LiveChat RetrieveLiveChatInformation()
        {
            try
            {
                // Enabled is always true. Status stays NONE on the online path and becomes OFFLINE
                // only when the connectivity probe fails.
                LiveChat liveChatInfo = new LiveChat{ Enabled = true, Status = LiveChatStatus.NONE};
                SupportInfoResponse dataResponse;

                if (!this.HasInternetConnection())
                {
                    liveChatInfo.Status = LiveChatStatus.OFFLINE;
                    dataResponse = new SupportInfoResponse{ Data = this.RetrieveLocalSupportInformation()};
                }
                else
                {
                    string culture;
                    try {
                        // The region comes from the current culture's LCID, for example en-GB
                        // gives "GB". A neutral culture has no region, so RegionInfo throws and
                        // the default code is used.
                        culture = new RegionInfo(CultureInfo.CurrentCulture.LCID).TwoLetterISORegionName;
                    } catch (Exception cx) {
                        Logger.Error("Error trying to retrieve culture code", cx, this);
                        culture = ConstantsSupport.DefaultCultureCode;
                    }

                    // A failed or empty remote call returns null, so the result falls back to the
                    // built-in defaults rather than leaving dataResponse unset.
                    dataResponse = this.RetrieveSupportInformation(culture)
                        ?? new SupportInfoResponse{ Data = this.RetrieveLocalSupportInformation()};
                }

                // If a remote response deserializes with a null Data, these lines throw and the
                // outer catch returns null for the whole call.
                liveChatInfo.Emails = dataResponse.Data.EmailAddresses;
                liveChatInfo.PhoneNumbers = dataResponse.Data.TelNumbers;
                liveChatInfo.KbLinks = dataResponse.Data.KBQs;

                return liveChatInfo;
            }
            catch (Exception exception)
            {
                Logger.Error("RetrieveLiveChatInformation error", exception, this);
                return null;
            }
        }

        /// <summary>
        /// Sends a GET, the default method, to the statistics URL with the API key header and
        /// deserializes the body as a JSON array. GetResponse throws on a non-success status, so
        /// every HTTP error, timeout or bad JSON ends in the catch and returns null.
        /// </summary>
        public List<SupportStatistic> RetrieveSupportStatistics()
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(supportStatisticsUrl);

                webRequest.Headers.Add("X-API-KEY", supportStatisticsXApiKey);

                HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse();
                Stream stream = httpWebResponse.GetResponseStream();

                using (Stream dataStream = httpWebResponse.GetResponseStream())
                {
                    if (dataStream == null) return null;

                    using (StreamReader reader = new StreamReader(dataStream))
                    {
                        var statistics = JsonConvert.DeserializeObject<List<SupportStatistic>>(reader.ReadToEnd());
                        reader.Close();
                        return statistics;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error("RetrieveSupportStatistics error", exception, this);
                return null;
            }
        }

        /// <summary>
        /// Flags to use when checking that TLS1.2 is enabled and whether for the client, server or both.
        /// </summary>
        /// <remarks>
        /// These flags are based on this article:
        /// https://docs.microsoft.com/en-us/dotnet/framework/network-programming/tls#support-for-tls-10-versus-12-in-the-net-framework-wininet-and-windows-components
        /// </remarks>
        [Flags]
        public enum Tls12Support
        {
            Client = 1,
            Server = 2,
            /// <summary>
            /// Background is both bits, value 3, the same as the default argument Client | Server.
            /// </summary>
            Background = Client | Server
        }

        /// <summary>
        /// Reads the 64-bit view of HKLM. If the TLS 1.2 key is missing, the protocol counts as
        /// enabled. For each requested flag, only an explicit Enabled value of 0 under the Client
        /// or Server subkey returns false, and a missing subkey counts as enabled. For example,
        /// with flags Client only, Client Enabled=1 and Server Enabled=0, the result is true
        /// because Server is not checked.
        /// </summary>
        public static bool IsTls12Supported(Tls12Support tls12EnabledFlags = Tls12Support.Client | Tls12Support.Server)
        {
            try
            {
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey tls12Key = localKey.OpenSubKey(@"System\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2"))
                {
                    // The TLS 1.2 registry entries may not exist if the OS has never had the registry entries set.
                    // In this situation it is considered enabled since this would only occur with newer versions of Windows that default
                    //  to having TLS 1.2 be enabled.
                    if (tls12Key == null)
                    {
                        return true;
                    }

                    if(tls12EnabledFlags.HasFlag(Tls12Support.Client))
                    {
                        using (var clientKey = tls12Key.OpenSubKey("Client"))
                        {
                            // If the subkey exists without an Enabled value, unboxing null to int
                            // throws and the catch below returns true.
                            if (clientKey != null && (int)clientKey.GetValue("Enabled") == 0)
                            {
                                return false;
                            }
                        }
                    }

                    if (tls12EnabledFlags.HasFlag(Tls12Support.Server))
                    {
                        using (var serverKey = tls12Key.OpenSubKey("Server"))
                        {
                            if (serverKey != null && (int)serverKey.GetValue("Enabled") == 0)
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
            catch(Exception ex)
            {
                Lannoto.Common.Tracing.Tracer.Error("Failed to check for TLS1.2.", ex, typeof(SupportProvider));
                // Any failure to read the registry, such as denied access, is reported as
                // supported.
                return true;
            }
        }

        /// <summary>
        /// POSTs an empty form body with the API key header. The result is true only when the JSON
        /// Message equals "OK" exactly, by case-sensitive ordinal comparison. A network error,
        /// timeout, non-success status or null Message throws and yields false.
        /// </summary>
        public bool HasInternetConnection()
        {
            try
            {
                WebRequest request = WebRequest.Create(ConstantsSupport.UrlHasInternetConnection);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Headers.Add("X-API-KEY", ConstantsSupport.XApiKeyHasInternetConnection);

                // The request stream is never opened, so the length is set to zero explicitly for
                // the POST to be sent without a body.
                request.ContentLength = 0;

                using (Stream dataStream = request.GetResponse().GetResponseStream())
                {
                    if (dataStream == null) return false;

                    using (StreamReader reader = new StreamReader(dataStream))
                    {
                        var internetResponse = JsonConvert.DeserializeObject<InternetConnectionResponse>(reader.ReadToEnd());
                        reader.Close();
                        return internetResponse.Message.Equals("OK");
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error("HasInternetConnection error", exception, this);
                return false;
            }
        }

        /// <summary>
        /// Builds the fallback from the ConstantsSupport lists. It shares those list references
        /// rather than copying them, so a change to the returned lists also changes the defaults.
        /// </summary>
        private SupportInfoResponseData RetrieveLocalSupportInformation()
        {
            SupportInfoResponseData localSupportInformation = null;
            try
            {
                localSupportInformation = new SupportInfoResponseData{
                    KBQs = ConstantsSupport.DefaultKBQs,
                    EmailAddresses = ConstantsSupport.DefaultEmailAddresses,
                    TelNumbers = ConstantsSupport.DefaultTelNumbers,
                };
            }
            catch (Exception exception)
            {
                Logger.Error("RetrieveLocalSupportInformation error", exception, this);
            }

            return localSupportInformation;
        }

        /// <summary>
        /// Posts a form body that begins with "&amp;". For example, culture "GB" gives
        /// "&amp;Countrycode=GB&amp;Edition=" followed by the edition constant.
        /// </summary>
        private SupportInfoResponse RetrieveSupportInformation(string culture)
        {
            try
            {
                WebRequest request = WebRequest.Create(ConstantsSupport.UrlRetrieveSupportInformation);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Headers.Add("X-API-KEY", ConstantsSupport.XApiKeyRetrieveSupportInformation);

                string postData = "&Countrycode=" + culture +
                                  "&Edition=" + ConstantsSupport.DefaultEdition;
                // ASCII encoding turns any non-ASCII character into '?'. Region codes are plain
                // letters, so they pass unchanged.
                byte[] bytePostData = Encoding.ASCII.GetBytes(postData);

                // The body must be written and the stream closed before GetResponse sends the
                // request.
                using (Stream dataStream = request.GetRequestStream())
                {
                    dataStream.Write(bytePostData, 0, bytePostData.Length);
                    dataStream.Close();
                }

                using (Stream dataStream = request.GetResponse().GetResponseStream())
                {
                    // Returning null here sends RetrieveLiveChatInformation to the local defaults.
                    if (dataStream == null) return null;

                    using (StreamReader reader = new StreamReader(dataStream))
                    {
                            var supportInfo = JsonConvert.DeserializeObject<SupportInfoResponse>(reader.ReadToEnd());
                            reader.Close();
                            return supportInfo;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error("RetrieveSupportInformation error", exception, this);
                return null;
            }
        }
    }
}
