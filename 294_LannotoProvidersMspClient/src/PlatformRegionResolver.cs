/*
 * Fetches platform region data over HTTP from the configured platform API: one region looked up by
 * access key, and the full region-to-service list. Both public calls build a URL and an API key
 * header from the stored options. They then share one generic helper that sends the request,
 * rejects any status other than 200 and deserializes the JSON body.
 */
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.SblStore;
using WelleRix.Contracts.Dto.PlatformApi;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Lannoto.Providers.MspClient
{
    public class PlatformRegionResolver
    {
        /// <summary>
        /// Created by the static initializer, so the options are read once and shared by every
        /// caller; an error reading them is raised when the type is first touched.
        /// </summary>
        public static readonly PlatformRegionResolver Instance = new PlatformRegionResolver(SblStoreHelper.GetInception().GetOptions<IMspConfigurationOptions>(true).Component);

        private readonly IMspConfigurationOptions _configurationOptions;

        private PlatformRegionResolver(IMspConfigurationOptions mspConfigurationOptions)
        {
            _configurationOptions = mspConfigurationOptions;
        }

        public PlatformRegion GetRegion(string accessKey)
        {
            return Invoke<PlatformRegion>(
                $"{_configurationOptions.PlatformApiUrl}/api/region/access-key/{accessKey}/{1}",
                new Dictionary<string, string>
                {
                    { "X-Api-Key", _configurationOptions.PlatformApiKey }
                }
            );
        }

        public List<PlatformRegionService> GetRegionServiceMap() =>
            Invoke<List<PlatformRegionService>>(
                $"{_configurationOptions.PlatformApiUrl}/api/region/service",
                new Dictionary<string, string>
                {
                    { "X-Api-Key", _configurationOptions.PlatformApiKey }
                }
            );

        private static T Invoke<T>(string url, Dictionary<string, string> headers = null) where T : class
        {
            var request = WebRequest.Create(url);
            // A null headers argument is treated as an empty set, so the request goes out with no
            // extra headers.
            foreach (var header in headers ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                request.Headers.Add(header.Key, header.Value);
            }

            // GetResponse throws a WebException for many error statuses before the check below
            // runs; the check catches other non-200 codes, such as 204.
            using var httpResponse = (HttpWebResponse)request.GetResponse();

            if (httpResponse.StatusCode != HttpStatusCode.OK) throw new System.Net.Http.HttpRequestException($"Request failed with status code {(int)httpResponse.StatusCode} ({httpResponse.StatusCode}).");

            using var stream = new StreamReader(httpResponse.GetResponseStream());

            // Reads the whole body into memory before handing it to Json.NET; an empty body yields
            // null for the class-constrained type.
            return JsonConvert.DeserializeObject<T>(stream.ReadToEnd());
        }
    }
}
