/*
 * Supplies support data through one shared instance: live chat contact details and a list of
 * support statistics. Both are fetched over HTTP with an X-API-KEY header and JSON responses.
 * RetrieveLiveChatInformation first calls HasInternetConnection. When offline it uses built-in
 * defaults; otherwise it derives a two-letter region code from the current culture and posts it to
 * the remote support endpoint, falling back to the defaults if that returns nothing.
 * RetrieveSupportStatistics uses a URL and key that the constructor may replace from the
 * configuration override, and the retrieval methods log failures and return null or false rather
 * than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data.Overrides;
using Lannoto.PhysicalBackup.Contracts.Data.Support;
using Newtonsoft.Json;
using System.Net;
using System.Text;

namespace Lannoto.PhysicalBackup.Providers.Support
{
    /// <summary>
    /// Provider business logic to return statistics and data related to APSB Support feature
    /// </summary>
    public class SupportProvider : BaseComponent
    {
        #region Variables

        /// <summary>
        /// Lazily created by GetInstance; the constructor is public, so further instances can still
        /// be created directly.
        /// </summary>
        private static SupportProvider supportProviderinstance;
        /// <summary>
        /// Defaults used by RetrieveSupportStatistics unless the constructor replaces both of them
        /// with override values.
        /// </summary>
        private string supportStatisticsXApiKey = "<SUPPORT_STATISTICS_API_KEY>";
        private string supportStatisticsUrl = "https://portal.vendor.example/prodextweb/api/SupportFeatures/GetSupportFeatures";

        #endregion

        #region Constructor

        public SupportProvider()
            : base("Support")
        {
            // Override default values of constants in order to delegate most of the control to statisticsback app
            var configurationOverrideSettings = Utilities.GetConfigurationOverride();

            if (configurationOverrideSettings != null)
            {
                // The pair is replaced only together: if either the override URL or the override
                // key is null or whitespace, both keep their defaults, so a URL is never paired
                // with a key from the other source.
                if (!string.IsNullOrWhiteSpace(configurationOverrideSettings.UrlSupportStatistics)
                    && !string.IsNullOrWhiteSpace(configurationOverrideSettings.XApiKeySupportStatistics))
                {
                    supportStatisticsXApiKey = configurationOverrideSettings.XApiKeySupportStatistics;
                    supportStatisticsUrl = configurationOverrideSettings.UrlSupportStatistics;
                }
            }
        }

        #endregion

        #region Singleton

        private static readonly object supportProviderLock = new object();

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two threads that both passed the outer test from each building an
        /// instance.
        /// </summary>
        public static SupportProvider GetInstance()
        {
            if (supportProviderinstance == null)
            {
                lock (supportProviderLock)
                {
                    if (supportProviderinstance == null)
                    {
                        supportProviderinstance = new SupportProvider();
                    }
                }
            }

            return supportProviderinstance;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Retrieves the Live Chat parameters
        /// </summary>
        /// <returns></returns>
        public LiveChat RetrieveLiveChatInformation()
        {
            try
            {
                // Status stays Available when online, even if the remote lookup below fails and
                // local defaults are used instead.
                LiveChat liveChatInformation = new LiveChat()
                {
                    Enabled = true,
                    Status = LiveChatStatus.Available
                };

                SupportInfoResponse responseSupportInfo;

                // check that it has an Internet connection
                if (!HasInternetConnection())
                {
                    liveChatInformation.Status = LiveChatStatus.NoInternetConnection;
                    responseSupportInfo = new SupportInfoResponse()
                    {
                        Data = RetrieveLocalSupportInformation()
                    };
                }
                else
                {
                    // check the country code
                    string cultureCode;

                    try
                    {
                        // Maps the culture's LCID to its region, e.g. en-US (1033) gives "US";
                        // RegionInfo throws for neutral cultures such as the invariant culture,
                        // and the catch turns that into the default code.
                        cultureCode = new RegionInfo(CultureInfo.CurrentCulture.LCID).TwoLetterISORegionName;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error trying to retrieve culture code", ex, this);

                        // if there's an error, fallback to a default value
                        cultureCode = ConstantsSupport.DefaultCultureCode;
                    }

                    // retrieve new live chat actions
                    responseSupportInfo = RetrieveSupportInformation(cultureCode);

                    // Null here covers any request, network or parse failure, since
                    // RetrieveSupportInformation logs and returns null in those cases.
                    if (responseSupportInfo == null)
                    {
                        // it couldn't retrieve any answer from the API, fallback to a default value
                        responseSupportInfo = new SupportInfoResponse
                        {
                            Data = RetrieveLocalSupportInformation()
                        };
                    }
                }

                // If the response arrived but has no Data, or the local defaults could not be
                // built, this dereference throws and the outer catch returns null for the whole
                // call.
                liveChatInformation.Emails = responseSupportInfo.Data.EmailAddresses;
                liveChatInformation.PhoneNumbers = responseSupportInfo.Data.TelNumbers;
                liveChatInformation.KbLinks = responseSupportInfo.Data.KBQs;

                return liveChatInformation;
            }
            catch (Exception e)
            {
                Logger.Error("RetrieveLiveChatInformation error", e, this);
                return null;
            }
        }

        /// <summary>
        /// Retrieves the Support Statistics parameters
        /// </summary>
        /// <returns></returns>
        public List<SupportStatistic> RetrieveSupportStatistics()
        {
            try
            {
                // Sent as a GET with no body; a non-success HTTP status makes GetResponse throw a
                // WebException, which ends as a logged null.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(supportStatisticsUrl);
                request.Headers.Add("X-API-KEY", supportStatisticsXApiKey);

                using (Stream stream = ((HttpWebResponse)request.GetResponse()).GetResponseStream())
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    using (StreamReader sr = new StreamReader(stream))
                    {
                        // Returns whatever the JSON deserializes to, so a literal null body yields
                        // null and an empty array yields an empty list.
                        var supportStatistics = JsonConvert.DeserializeObject<List<SupportStatistic>>(sr.ReadToEnd());
                        sr.Close();

                        return supportStatistics;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("RetrieveSupportStatistics error", e, this);
                return null;
            }
        }

        /// <summary>
        /// Checks whether there is internet connection on this appliance
        /// </summary>
        /// <returns></returns>
        public bool HasInternetConnection()
        {
            try
            {
                // create request
                WebRequest request = WebRequest.Create(ConstantsSupport.UrlHasInternetConnection);
                // An empty POST body; ContentLength is set to 0 so the request is sent without
                // opening a request stream.
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Headers.Add("X-API-KEY", ConstantsSupport.XApiKeyHasInternetConnection);
                request.ContentLength = 0;

                using (Stream responseStream = request.GetResponse().GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        return false;
                    }

                    using (StreamReader sr = new StreamReader(responseStream))
                    {
                        var data = JsonConvert.DeserializeObject<InternetConnectionResponse>(sr.ReadToEnd());
                        sr.Close();

                        // Connectivity counts only when the service answers with Message exactly
                        // "OK" (ordinal, case-sensitive); a null body or missing Message makes
                        // this throw, which the catch reports as false.
                        return (data.Message.Equals("OK"));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("HasInternetConnection error", e, this);
                return false;
            }
        }

        /// <summary>
        /// Builds a data structure with local support information
        /// </summary>
        /// <returns>A data structure containing supporting information</returns>
        private SupportInfoResponseData RetrieveLocalSupportInformation()
        {
            // Stays null only if building the object throws; RetrieveLiveChatInformation then
            // reads a null Data and its catch returns null.
            SupportInfoResponseData data = null;

            try
            {
                data = new SupportInfoResponseData
                {
                    KBQs = ConstantsSupport.DefaultKBQs,
                    EmailAddresses = ConstantsSupport.DefaultEmailAddresses,
                    TelNumbers = ConstantsSupport.DefaultTelNumbers
                };
            }
            catch (Exception e)
            {
                Logger.Error("RetrieveLocalSupportInformation error", e, this);
            }

            return data;
        }

        /// <summary>
        /// Retrieves supporting information from the remote API
        /// </summary>
        /// <returns>A data structure containing supporting information</returns>
        private SupportInfoResponse RetrieveSupportInformation(string culture)
        {
            try
            {
                // create request
                WebRequest request = WebRequest.Create(ConstantsSupport.UrlRetrieveSupportInformation);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Headers.Add("X-API-KEY", ConstantsSupport.XApiKeyRetrieveSupportInformation);

                // prepare request data
                string data = $"&Countrycode={culture}&Edition={ConstantsSupport.DefaultEdition}";
                // The body is form-encoded with a leading '&', e.g. region "US" gives
                // "&Countrycode=US&Edition=" followed by the default edition. Values are not
                // URL-escaped, and ASCII encoding turns any non-ASCII character into '?'.
                byte[] byteArray = Encoding.ASCII.GetBytes(data);

                // Write the request data
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(byteArray, 0, byteArray.Length);
                    // The request body is written and the stream closed before GetResponse, which
                    // is what actually sends the request.
                    requestStream.Close();
                }

                // Get the response
                using (Stream responseStream = request.GetResponse().GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        return null;
                    }

                    using (StreamReader sr = new StreamReader(responseStream))
                    {
                        // Deserialized as-is; a null JSON body gives null, which the caller treats
                        // like a failed request and replaces with local defaults.
                        var supportInfo = JsonConvert.DeserializeObject<SupportInfoResponse>(sr.ReadToEnd());
                        sr.Close();

                        return supportInfo;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("RetrieveSupportInformation error", e, this);
                return null;
            }
        }

        #endregion
    }
}
