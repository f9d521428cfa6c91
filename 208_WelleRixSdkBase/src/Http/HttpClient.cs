/*
 * Sends one synchronous HTTP request through HttpWebRequest and wraps the outcome in an
 * HttpResponse. The proxy, user agent and extra headers are applied before sending, and for every
 * method except GET the jsonParameters string is written as the body. Error statuses that arrive
 * inside a WebException are read the same way as successes, so callers get status, headers and
 * body instead of an exception. When no response arrived at all, the result is BadGateway with
 * empty headers and a null body. ExtractHeaders supplies a log line built from the first X-Debug
 * header.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Interfaces.Logging;

namespace WelleRix.Sdk.Base.Http
{
    using System.Collections.Generic;

    internal static class HttpClient
    {
        public static HttpResponse InvokeHttpCall(HttpMethodType method, string url, string jsonParameters = null, Dictionary<string, string> headers = null, IWebProxy webProxy = null, ILogProvider logProvider = null, string userAgent = null)
        {
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(url);

                if (webProxy != null)
                {
                    webRequest.Proxy = webProxy;
                }

                // A non-empty body is sent as text/json; otherwise, as for a GET with null
                // parameters, the type is text/html.
                webRequest.ContentType = string.IsNullOrEmpty(jsonParameters) ? "text/html" : "text/json";

                // The verb is the enum member's name as spelled, so HttpMethodType.Get yields
                // "Get".
                webRequest.Method = method.ToString();
                webRequest.UserAgent = userAgent;

                if (headers != null && headers.Any())
                    foreach (KeyValuePair<string, string> kvp in headers)
                    {
                        // Headers are appended as given; only WebException is caught below, so any
                        // other exception raised while building the request reaches the caller.
                        webRequest.Headers.Add(kvp.Key, kvp.Value);
                    }

                // Any non-GET method opens a request stream, even when jsonParameters is null, in
                // which case nothing is written and the body is empty.
                if (method != HttpMethodType.Get)
                {
                    using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                    {
                        streamWriter.Write(jsonParameters);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }
                }

                // GetResponse throws WebException for error statuses such as 4xx and 5xx, so those
                // are handled in the catch block rather than here.
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    var buffer = string.Empty;
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        buffer = streamReader.ReadToEnd();
                    }

                    return new HttpResponse(response.StatusCode, response.Headers, buffer);
                }
            }
            catch (WebException webException)
            {
                // A null Response means the request never got an HTTP reply, for example on a
                // connection failure, and this is reported as BadGateway.
                if (webException.Response == null)
                    return new HttpResponse(HttpStatusCode.BadGateway, new WebHeaderCollection(), null);

                using(var response = (HttpWebResponse)webException.Response)
                {
                    // Any X-Debug header is logged at Info as the URL, then "[-]", then
                    // "name:values".
                    var headersStr = ExtractHeaders(response.Headers);

                    if (!string.IsNullOrWhiteSpace(headersStr))
                        logProvider?.Info(url + "[-]" + headersStr, nameof(InvokeHttpCall));

                    // 403 and 400 replies are not logged as errors; every other error status is.
                    if (response.StatusCode != HttpStatusCode.Forbidden && response.StatusCode != HttpStatusCode.BadRequest)
                    {
                        logProvider?.Error(webException, null, nameof(InvokeHttpCall));
                    }

                    var buffer = string.Empty;
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        buffer = streamReader.ReadToEnd();
                    }

                    // The error reply's status, headers and body are returned just like a
                    // successful one.
                    return new HttpResponse(response.StatusCode, response.Headers, buffer);
                }
            }
        }

        /// <summary>
        /// Walks the headers in order and returns "name:v1,v2" for the first one whose name starts
        /// with X-Debug in any case, so "X-Debug-Id: abc" gives "X-Debug-Id:abc". It returns an
        /// empty string when there is no such header or when reading fails.
        /// </summary>
        private static string ExtractHeaders(WebHeaderCollection webHeaderCollection)
        {
            try
            {
                for (var i = 0; i < webHeaderCollection.Count; i++)
                {
                    var header = webHeaderCollection.GetKey(i);
                    if (header.StartsWith("X-Debug", StringComparison.OrdinalIgnoreCase))
                    {
                        var values = webHeaderCollection.GetValues(header);
                        if (values != null && values.Any())
                        {
                            var headerValues = string.Join(",", values);
                            return $"{header}:{headerValues}";
                        }
                    }
                }
            }
            catch (Exception)
            {
                //ignore exceptions
            }
            // Also reached when an X-Debug header has no values, since the loop goes on to later
            // headers.
            return string.Empty;
        }
    }
}
