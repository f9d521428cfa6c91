/*
 * Sends one synchronous HTTP request to the cloud service through HttpWebRequest and returns the
 * status code with the body read as text. A rule provider gates the call before anything is sent
 * and receives the response headers afterwards. Failures surface as exceptions. A gate refusal
 * raises CmcRequestException. Transport and error-status failures raise WebException, which is
 * logged with any debug headers from the error response and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.HttpClient;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces.CmcRuleProvider;
using WelleRix.Contracts.Dto.Enums.Common;

namespace Lannoto.Providers.MspClient.Helpers
{
    /// <summary>
    /// Provides low level functionality used to communicate with the cloud service
    /// </summary>
    public static class HttpClientHelper
    {
        /// <summary>
        /// Main method used to invoke communication request
        /// </summary>
        /// <param name="method">Type of method. GET/POST/etc</param>
        /// <param name="url">Requested url</param>
        /// <param name="apiCallIdentifier">Api call identifier enum.</param>
        /// <param name="cmcRuleProvider">CmcRuleProvider.</param>
        /// <param name="jsonParameters">Json parameters. Default is null.</param>
        /// <param name="headers">Dictionary of headers. Default is null.</param>
        /// <returns>Response containing status code and incoming payload.</returns>
        public static HttpResponse InvokeHttpCall(HttpMethodType method, string url, ApiCallIdentifier apiCallIdentifier, ICmcRuleProvider cmcRuleProvider, string jsonParameters = null, Dictionary<string, string> headers = null)
        {
            try
            {
                // The installer MSI call is exempt from the gate, and any other identifier that
                // CanRun refuses aborts before a request is created. CmcRequestException is not a
                // WebException, so it leaves without being logged.
                if (apiCallIdentifier != ApiCallIdentifier.WindowsAgentInstallerMsiCall && !cmcRuleProvider.CanRun(apiCallIdentifier))
                {
                    throw new CmcRequestException(CmcRequestFailure.GateFailure);
                }
                
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // The content type only reflects whether a payload was given: text/json with
                // parameters, text/html without.
                request.ContentType = string.IsNullOrEmpty(jsonParameters) ? "text/html" : "text/json";
                request.Method = method.ToString();

                // Caller headers are added before the fixed ones. WebHeaderCollection.Add on an
                // HttpWebRequest throws ArgumentException for restricted headers such as
                // Content-Type.
                if (headers != null && headers.Any())
                {
                    foreach (var header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }

                // Both headers are sent on every request. The request id is a fresh GUID per call,
                // so repeated calls never share an id.
                request.Headers.Add("X-Consumer-Type", "1");
                request.Headers.Add("X-Request-Id", Guid.NewGuid().ToString());

                // Any non-GET method writes a body, and a null jsonParameters writes nothing,
                // leaving the body empty.
                if (method != HttpMethodType.GET)
                {
                    using (var sw = new System.IO.StreamWriter(request.GetRequestStream()))
                    {
                        sw.Write(jsonParameters);
                        sw.Flush();
                        sw.Close();
                    }
                }

                // GetResponse throws WebException for error status codes, so the returned
                // HttpResponse only carries statuses that HttpWebRequest treats as success.
                var response = (HttpWebResponse)request.GetResponse();
                string responseData;

                using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    responseData = sr.ReadToEnd();
                }

                // Headers reach the rule provider only on this success path, after the body has
                // been read.
                cmcRuleProvider.ProcessHeaders(response.Headers);

                return new HttpResponse
                {
                    StatusCode = response.StatusCode,
                    Data = responseData
                };
            }
            catch (WebException ex)
            {
                // Response is null when no reply arrived, for example on a DNS or connection
                // failure, so only server replies are traced. The bare throw keeps the original
                // stack trace.
                if (ex.Response != null)
                {
                    Tracer.Info($"{url}[-]{ExtractHeaders(((HttpWebResponse) ex.Response).Headers)}", ex, typeof(HttpClientHelper),
                        nameof(InvokeHttpCall));
                }
                
                throw;
            }
        }

        private static string ExtractHeaders(WebHeaderCollection webHeaderCollection)
        {
            var list = new List<string>();

            for (int i = 0; i < webHeaderCollection.Count; i++)
            {
                string keyString = webHeaderCollection.GetKey(i);
                // Keeps only headers whose name starts with X-Debug, in any case. For example,
                // X-Debug-Node with values a and b becomes X-Debug-Node:a,b.
                if (keyString.StartsWith("X-Debug", StringComparison.OrdinalIgnoreCase))
                {
                    string[] headerValue = webHeaderCollection.GetValues(keyString);
                    if ((headerValue != null) && headerValue.Any())
                    {
                        list.Add(keyString + ":" + string.Join(",", headerValue));
                    }
                }
            }

            // Entries are joined with a broken bar, and no matching headers give an empty string.
            return string.Join("¦", list);
        }
    }
}
