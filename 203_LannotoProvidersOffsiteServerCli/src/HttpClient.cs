/*
 * Sends one synchronous HTTP request through HttpWebRequest and returns the whole response body as
 * a string. For any method other than Get, the optional JSON text is written as the request body
 * before the response is read, so a Get never opens a request stream.
 */
using Lannoto.Contracts.OffsiteServer.Interfaces;
using System.IO;
using System.Net;
using Data = Lannoto.Contracts.OffsiteServer.Data;

namespace Lannoto.Providers.OffsiteServer.Client
{
    public class HttpClient : IHttpClient
    {
        public string InvokeHttpCall(Data.HttpMethodType method, string url, string jsonParameters = null)
        {
            string msg = null;

            // Create the http request object
            var httpRequest = (HttpWebRequest) WebRequest.Create(url);
            // The content type depends only on whether JSON text was supplied, not on the HTTP
            // method.
            httpRequest.ContentType = (string.IsNullOrEmpty(jsonParameters)) ? "text/html" : "text/json";
            // The enum member name becomes the verb string, so each member name must be a verb the
            // server accepts.
            httpRequest.Method = method.ToString();

            // Write to the stream (with optional parameters)
            if (method != Data.HttpMethodType.Get)
            {
                using (var streamWriter = new StreamWriter(httpRequest.GetRequestStream()))
                {
                    // A null jsonParameters writes nothing, so a non-Get call without parameters
                    // sends an empty body.
                    streamWriter.Write(jsonParameters);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }

            // Get the response
            using (var streamReader = new StreamReader(((HttpWebResponse) httpRequest.GetResponse()).GetResponseStream()))
            {
                msg = streamReader.ReadToEnd();
            }

            return msg;
        }
    }
}
