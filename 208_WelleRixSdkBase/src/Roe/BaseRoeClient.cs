/*
 * Sends HTTP calls for one region under server-set rules of engagement, which are keyed by region
 * id. Each call adds a consumer-type header and, where one is configured, an API key header, then
 * builds the URL from the region's base URL and a route and sends it through the shared HTTP
 * client. Afterwards it reads the Sleep-Until response header into the region's SleepUntil. The
 * overload keyed by T first asks CanRun, which enforces the region-wide sleep and each rule's own
 * sleep and minimum interval; the overload taking a route URL skips that check. A 401 response
 * raises OnUnauthorized before the response is returned.
 */
using WelleRix.Sdk.Base.Http;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Roe;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;

namespace WelleRix.Sdk.Base.Roe
{
    /// <summary>
    /// T is the caller's value-type key for individual API calls, used to index each region's Rules
    /// dictionary.
    /// </summary>
    internal class BaseRoeClient<T> : IBaseRoeClient<T> where T : struct
    {
        /// <summary>
        /// Last value read from a Sleep-Until header, or the default DateTime when the latest
        /// response had none. ProcessHeaders also copies it into the current region's rules, which
        /// is the copy CanRun reads.
        /// </summary>
        private DateTime _sleepUntil;
        private readonly ILogProvider _logProvider;
        /// <summary>
        /// Key into RulesOfEngagement for every lookup; SetRegionId can switch it between calls. A
        /// key with no entry makes URL building and header processing throw.
        /// </summary>
        private string _regionId;

        /// <summary>
        /// Raised after any response with status 401 on both request paths, before that response is
        /// returned to the caller.
        /// </summary>
        public event Action OnUnauthorized;
        public Dictionary<string, SdkRulesOfEngagement<T>> RulesOfEngagement { get; set; }
        public IWebProxy WebProxy { get; set; }
        public ConsumerType ConsumerType { get; set; }

        /// <summary>
        /// Only the log provider is required. The rules dictionary is stored by reference, so
        /// updates to LastRun and SleepUntil are visible to any other holder of it.
        /// </summary>
        public BaseRoeClient(ILogProvider logProvider, string regionId, Dictionary<string, SdkRulesOfEngagement<T>> rulesOfEngagement, ConsumerType consumerType,
            IWebProxy webProxy = null)
        {
            RulesOfEngagement = rulesOfEngagement;
            ConsumerType = consumerType;
            WebProxy = webProxy;
            _logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            _regionId = regionId;
        }

        /// <summary>
        /// When CanRun refuses, returns a synthetic 503 with empty headers and body and makes no
        /// network call; otherwise returns the real response. The caller's headers dictionary is
        /// filled in place, and headers the caller already set are kept, not overwritten. Any
        /// exception is logged and rethrown.
        /// </summary>
        public HttpResponse ProcessRequest(HttpMethodType method, T apiCallIdentifier, object requestData = null, Dictionary<string, string> headers = null, params object[] args)
        {
            try
            {
                if (headers == null)
                {
                    headers = new Dictionary<string, string>();
                }

                // The header carries the numeric enum value, e.g. a ConsumerType with value 2
                // sends "2".
                if (!headers.ContainsKey("X-Consumer-Type"))
                {
                    headers.Add("X-Consumer-Type", ((int)ConsumerType).ToString());
                }

                var apiKeyPair = GetApiKeyPair(apiCallIdentifier);

                // Validate that API and Region was found
                if (apiKeyPair != null && !headers.ContainsKey(apiKeyPair.HeaderKey))
                {
                    headers.Add(apiKeyPair.HeaderKey,
                        apiKeyPair.HeaderValue);
                }

                // The URL is built before CanRun, so a missing rule URL throws even for a call
                // that would have been refused. Args fill placeholders from {1} onward because {0}
                // is the base URL.
                var apiUrl = GetApiUrl(apiCallIdentifier, args);

                // When CanRun allows the call it also stamps the rule's LastRun, so this check
                // uses up the rule's rate window.
                if (CanRun(apiCallIdentifier))
                {
                    _logProvider.Info($"API Call identifier: {apiCallIdentifier} is allowed to run. Invoking HTTP call with Url: {apiUrl}", nameof(ProcessRequest));

                    string reqData = null;

                    // Check if the request is not null to serialize the object.
                    // The method wants the body to be null if data payload is null
                    if (requestData != null)
                    {
                        reqData = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
                    }

                    var userAgent = $"{(int)ConsumerType}-";

                    try
                    {
                        var version =
                            FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location)
                                .FileVersion;

                        userAgent += version;
                    }
                    catch (Exception e)
                    {
                        userAgent += "0.0.0.0";

                        _logProvider.Trace(e, _logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                    }

                    var response = HttpClient.InvokeHttpCall(method, apiUrl, reqData, headers, WebProxy, _logProvider, userAgent);

                    // If reading X-Debug-id throws, the response is logged without it.
                    try
                    {
                        _logProvider.Info($"Response for API call identifier: {apiCallIdentifier} - {response.StatusCode} - {response.Headers.Get("X-Debug-id")}", nameof(ProcessRequest));
                    }
                    catch
                    {
                        _logProvider.Info($"Response for API call identifier: {apiCallIdentifier} - {response.StatusCode}", nameof(ProcessRequest));
                    }

                    // Runs on every response, so a response without a usable Sleep-Until header
                    // sets the region's SleepUntil back to the default and lifts any earlier
                    // sleep.
                    ProcessHeaders(response.Headers);

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _logProvider.Info("Call is unauthorized - firing OnUnauthorized event", nameof(ProcessRequest));

                        OnUnauthorized?.Invoke();
                    }

                    return response;
                }

                _logProvider.Info($"API Call identifier: {apiCallIdentifier} is not allowed to run. The service is unavailable.", nameof(ProcessRequest));

                return new HttpResponse(HttpStatusCode.ServiceUnavailable, new WebHeaderCollection(), "");
            }
            catch (Exception ex)
            {
                _logProvider.Error(ex, null, nameof(ProcessRequest));

                throw;
            }
        }

        /// <summary>
        /// In this route-based variant the caller supplies the URL format and the API identifier
        /// directly. No rule, sleep or rate check applies, so the request is sent whenever URL
        /// building succeeds. Unlike the other overload, failures are logged with Trace before
        /// being rethrown.
        /// </summary>
        public HttpResponse ProcessRequest(HttpMethodType method, string routeUrl, ApiIdentifier apiIdentifier, object requestData = null, Dictionary<string, string> headers = null, params object[] args)
        {
            try
            {
                if (headers == null)
                {
                    headers = new Dictionary<string, string>();
                }

                if (!headers.ContainsKey("X-Consumer-Type"))
                {
                    headers.Add("X-Consumer-Type", ((int)ConsumerType).ToString());
                }

                var apiKeyPair = GetApiKeyPair(apiIdentifier);

                // Validate that API and Region was found
                if (apiKeyPair != null && !headers.ContainsKey(apiKeyPair.HeaderKey))
                {
                    headers.Add(apiKeyPair.HeaderKey, apiKeyPair.HeaderValue);
                }

                // A region missing from RulesOfEngagement throws here; args fill placeholders from
                // {1} onward.
                var apiUrl = GetApiUrl(apiIdentifier, routeUrl, args);

                _logProvider.Info($"API Call identifier: {apiIdentifier} is allowed to run. Invoking HTTP call with Url: {apiUrl}", nameof(ProcessRequest));

                string reqData = null;

                // Check if the request is not null to serialize the object.
                // The method wants the body to be null if data payload is null
                if (requestData != null)
                {
                    // These two report types are serialized with Json.NET type names ($type) and
                    // reference ids ($id/$ref), with nulls omitted and a custom serialization
                    // binder; every other payload uses the default settings.
                    if (requestData is WelleRix.Contracts.Dto.Mpm.Violations.ViolationDetectionReport || requestData is WelleRix.Contracts.Dto.Mpm.Violations.StateChangeToNonCompliantReport)
                    {
                        reqData = Newtonsoft.Json.JsonConvert.SerializeObject(requestData, new Newtonsoft.Json.JsonSerializerSettings
                        {
                            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Objects,
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                            MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
                            PreserveReferencesHandling = Newtonsoft.Json.PreserveReferencesHandling.All,
                            SerializationBinder = new Helpers.NetCoreSerializationBinder()
                        });
                    }
                    else
                    {
                        reqData = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);
                    }
                }

                var userAgent = $"{(int)ConsumerType}-";

                try
                {
                    var version =
                        FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location)
                            .FileVersion;

                    userAgent += version;
                }
                catch (Exception ex)
                {
                    userAgent += "0.0.0.0";

                    _logProvider.Error(ex, null, nameof(ProcessRequest));
                }

                var response = HttpClient.InvokeHttpCall(method, apiUrl, reqData, headers, WebProxy, _logProvider, userAgent);

                try
                {
                    _logProvider.Info($"Response for API call identifier: {apiUrl} - {response.StatusCode} - {response.Headers.Get("X-Debug-id")}", nameof(ProcessRequest));
                }
                catch
                {
                    _logProvider.Info($"Response for API call identifier: {apiUrl} - {response.StatusCode}", nameof(ProcessRequest));
                }

                ProcessHeaders(response.Headers);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _logProvider.Info("Call is unauthorized - firing OnUnauthorized event", nameof(ProcessRequest));

                    OnUnauthorized?.Invoke();
                }

                return response;
            }
            catch (Exception ex)
            {
                _logProvider.Trace(ex, _logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                throw;
            }
        }

        /// <summary>
        /// Resolves the key header for a rule in three steps: the region entry, then the rule,
        /// which must have a non-empty Url, then the key registered for the rule's ApiIdentifier. A
        /// miss at any step yields null, and the caller then sends no key header.
        /// </summary>
        private ApiKeyPair GetApiKeyPair(T apiCallIdentifier)
        {
            // Find the root URL and the URL for the specific API call
            if (!RulesOfEngagement.ContainsKey(_regionId))
            {
                // API Key to send with request could not be found
                return null;
            }

            var rulesOfEngagement = RulesOfEngagement[_regionId];

            if (!rulesOfEngagement.Rules.ContainsKey(apiCallIdentifier) || string.IsNullOrEmpty(rulesOfEngagement.Rules[apiCallIdentifier].Url))
                // URL could not be found for API call.
                return null;

            // Get the API Key based on the family type 
            var apiIdentifier = rulesOfEngagement.Rules[apiCallIdentifier].ApiIdentifier;

            if (!rulesOfEngagement.ApiKeys.ContainsKey(apiIdentifier))
            {
                // API Key to send with request could not be found
                return null;
            }

            return rulesOfEngagement.ApiKeys[apiIdentifier];
        }

        /// <summary>
        /// Same lookup without a rule: only the region and the ApiKeys entry for apiIdentifier must
        /// exist.
        /// </summary>
        private ApiKeyPair GetApiKeyPair(ApiIdentifier apiIdentifier)
        {
            // Find the root URL and the URL for the specific API call
            if (!RulesOfEngagement.ContainsKey(_regionId))
            {
                // API Key to send with request could not be found
                return null;
            }

            var rulesOfEngagement = RulesOfEngagement[_regionId];

            if (!rulesOfEngagement.ApiKeys.ContainsKey(apiIdentifier))
            {
                // API Key to send with request could not be found
                return null;
            }

            return rulesOfEngagement.ApiKeys[apiIdentifier];
        }

        /// <summary>
        /// Uses composite formatting with the base URL as argument 0. Example: rule Url
        /// "{0}/items/{1}", base URL "R" and args [7] give "R/items/7". A missing rule or an empty
        /// Url throws "URL not found", and a format naming more placeholders than supplied makes
        /// string.Format throw a FormatException.
        /// </summary>
        private string GetApiUrl(T apiCallIdentifier, params object[] args)
        {
            string restRootUrl;
            string restUrl;
            if (RulesOfEngagement[_regionId].Rules.ContainsKey(apiCallIdentifier) && !string.IsNullOrEmpty(RulesOfEngagement[_regionId].Rules[apiCallIdentifier].Url))
            {
                restUrl = RulesOfEngagement[_regionId].Rules[apiCallIdentifier].Url;
                restRootUrl = RulesOfEngagement[_regionId].BaseUrl[RulesOfEngagement[_regionId].Rules[apiCallIdentifier].ApiIdentifier];
            }
            else
            {
                throw new Exception("URL not found");
            }

            var argList = new List<object> { restRootUrl };

            argList.AddRange(args);

            var objArray = argList.ToArray();

            return string.Format(format: restUrl, args: objArray);
        }

        /// <summary>
        /// Formats the same way as the rule overload, but the format string is the caller's route,
        /// e.g. "{0}/x/{1}" with base "R" and args ["a"] yields "R/x/a".
        /// </summary>
        private string GetApiUrl(ApiIdentifier apiIdentifier, string api, params object[] args)
        {
            // Find the route URL and the URL for the specific API call
            var restRootUrl = RulesOfEngagement[_regionId].BaseUrl[apiIdentifier];

            var argList = new List<object> { restRootUrl };

            argList.AddRange(args);

            var objArray = argList.ToArray();

            return string.Format(format: api, args: objArray);
        }

        /// <summary>
        /// Checks run in order: the region-wide sleep, then whether a rule exists (no rule means
        /// the call is allowed), then the rule's own sleep and rate limit. Example: LastRun
        /// 10:00:00.000 and MaxFrequency 500 refuse calls until 10:00:00.500 UTC. Allowing a call
        /// records LastRun. Any exception, including a missing region, is logged and the call is
        /// allowed.
        /// </summary>
        private bool CanRun(T apiCallIdentifier)
        {
            try
            {
                if (RulesOfEngagement[_regionId].SleepUntil > DateTime.UtcNow)
                {
                    _logProvider.Info($"{apiCallIdentifier} is not allowed to run because it should sleep until {RulesOfEngagement[_regionId].SleepUntil}", nameof(CanRun));
                    return false;
                }

                if (!RulesOfEngagement[_regionId].Rules.ContainsKey(apiCallIdentifier))
                {
                    return true;
                }

                var rule = RulesOfEngagement[_regionId].Rules[apiCallIdentifier];

                if (rule.SleepUntil > DateTime.UtcNow || rule.LastRun.AddMilliseconds(rule.MaxFrequency) > DateTime.UtcNow)
                {
                    _logProvider.Info($"{apiCallIdentifier} is not allowed to run", nameof(CanRun));
                    return false;
                }

                rule.LastRun = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                _logProvider.Trace(ex, _logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }

            return true;
        }

        /// <summary>
        /// Public so other code can feed headers in. Overwrites both the field and the current
        /// region's SleepUntil, and throws if the region has no entry.
        /// </summary>
        public void ProcessHeaders(WebHeaderCollection webHeaderCollection)
        {
            ExtractHeaders(webHeaderCollection, out var sleepUntil);

            _sleepUntil = sleepUntil;

            RulesOfEngagement[_regionId].SleepUntil = _sleepUntil;
        }

        /// <summary>
        /// Scans every header key and acts only on Sleep-Until, using its first value. Example: at
        /// 12:00 UTC, a value for 13:00 UTC is taken; a value more than a day ahead is ignored and
        /// sleepUntil stays at the default.
        /// </summary>
        private void ExtractHeaders(NameValueCollection webHeaderCollection, out DateTime sleepUntil)
        {
            // The default DateTime means no sleep, since it is never later than the current time.
            sleepUntil = new DateTime();

            for (var i = 0; i < webHeaderCollection.Count; i++)
            {
                var key = webHeaderCollection.GetKey(i);

                switch (key)
                {
                    case "Sleep-Until":
                        var sleepUntilValues = webHeaderCollection.GetValues(key);

                        if (sleepUntilValues != null && sleepUntilValues.Any())
                        {
                            // Parsed with the invariant culture and adjusted to UTC; a value without
                            // a zone is taken as UTC, and an unparsable value is ignored.
                            if (!DateTime.TryParse(sleepUntilValues[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var sleepUntilUtcTime))
                            {
                                break;
                            }
                            // Marks the result as UTC so the comparisons against DateTime.UtcNow
                            // here and in CanRun are like for like.
                            sleepUntilUtcTime = DateTime.SpecifyKind(sleepUntilUtcTime, DateTimeKind.Utc);

                            // Ignore to min ROE header time (Errors)
                            if (sleepUntilUtcTime > DateTime.UtcNow.AddDays(1))
                            {
                                break;
                            }

                            sleepUntil = sleepUntilUtcTime;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Later calls use the new region's rules, keys, base URLs and sleep state; nothing else is
        /// reset.
        /// </summary>
        public void SetRegionId(string regionId)
        {
            _regionId = regionId;
        }
    }
}
