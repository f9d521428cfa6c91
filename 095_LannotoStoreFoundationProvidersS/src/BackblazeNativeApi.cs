/*
 * Authenticates once against the B2 native API in the constructor and keeps the returned token,
 * account id and two base URLs for later calls. GetBucketInfo builds a JSON request body and
 * passes it to NativePostRequest, which posts it under the API URL and returns the raw response
 * text; GetBucketInfo then deserializes the bucket list from that text. A failed authentication
 * rethrows out of the constructor, so an instance only exists once a token has been obtained.
 * EndPointUrl exposes the S3-compatible URL from the same authentication response.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Foundation.Providers.Resource.Properties;
using Lannoto.Store.Foundation.Providers.S3.Backblaze.Request.Model;
using Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses;
using Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses.Models;

namespace Lannoto.Store.Foundation.Providers.S3
{
    internal class BackblazeNativeApi
    {
        private readonly string _authorizationToken;
        private readonly string _accountId;
        private readonly string _apiUrl;
        private readonly string _s3ApiUrl;

        /// <summary>
        /// Makes a network call while the object is being constructed, and lets any failure
        /// propagate to the caller.
        /// </summary>
        public BackblazeNativeApi(string keyId, string applicationKey)
        {
            var authResponse = Authenticate(keyId, applicationKey);

            _authorizationToken = authResponse.AuthorizationToken;
            _accountId = authResponse.AccountId;
            _apiUrl = authResponse.ApiUrl;
            _s3ApiUrl = authResponse.S3ApiUrl;
        }

        private AuthenticationResponse Authenticate(string keyId, string applicationKey)
        {
            try
            {
                var connection = (HttpWebRequest) WebRequest.Create("https://api.backblazeb2.com/b2api/v2/b2_authorize_account");
                connection.Method = "GET";
                // The Basic value is base64 of "keyId:applicationKey" in UTF-8; for example, key
                // "k" and application key "a" encode the text "k:a".
                var encodedKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{keyId}:{applicationKey}"));

                connection.Headers.Add("Authorization", $"Basic {encodedKey}");

                using (var response = (HttpWebResponse) connection.GetResponse())
                {
                    return JsonSerializerHelper.DeserializeFromStream<AuthenticationResponse>(response.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                // Attaches an error resource key to the exception, then rethrows it with a bare
                // throw so the original stack trace is kept.
                ex.Add(new ErrorInfo("BackblazeConnectionForbidden", typeof(Resources)));
                Tracer.Error("Failed to authenticate", ex, this);

                throw;
            }
        }

        public string EndPointUrl => _s3ApiUrl;

        public Bucket GetBucketInfo(string bucketName)
        {
            // Declared outside the try so the finally can abort it; it stays null if
            // NativePostRequest fails before it creates the request.
            HttpWebRequest connection = null;

            try
            {
                var postData = GetBucketRequestModel(bucketName);
                var nativeResponse = NativePostRequest("b2_list_buckets", postData, ref connection);

                var response = JsonSerializerHelper.DeserializeFromString<BucketsResponse>(nativeResponse);
                // Only the first bucket in the response is used, and FirstOrDefault yields null
                // when the list is empty.
                return response.Buckets.FirstOrDefault();
            }
            finally
            {
                connection?.Abort();
            }
        }

        private string GetBucketRequestModel(string bucketName)
        {
            var bucketRequest = new BucketRequest
            {
                AccountId = _accountId,
                BucketName = bucketName,
                BucketTypes = new[] {"allPublic", "allPrivate"}
            };
            var data = JsonSerializerHelper.SerializeToString(bucketRequest);
            return data;
        }

        /// <summary>
        /// connection is passed by ref so the caller gets the created request even when this method
        /// throws, which lets the caller abort it.
        /// </summary>
        private string NativePostRequest(string nativeCall, string jsonPostData, ref HttpWebRequest connection)
        {
            try
            {
                var endpointUrl = _apiUrl + "/b2api/v2/" + nativeCall;

                connection = (HttpWebRequest) WebRequest.Create(endpointUrl);
                connection.Method = "POST";
                // The stored token is sent as the raw header value with no scheme prefix, unlike
                // the Basic header built in Authenticate.
                connection.Headers["Authorization"] = _authorizationToken;
                connection.ContentType = "application/json";
                connection.Headers["charset"] = "utf-8";

                var dataBytes = Encoding.UTF8.GetBytes(jsonPostData);

                // Uses the byte count rather than the string length, so JSON with non-ASCII
                // characters still gets the correct Content-Length.
                connection.ContentLength = dataBytes.Length;

                using (var os = connection.GetRequestStream())
                {
                    os.Write(dataBytes, 0, dataBytes.Length);
                }

                using (var httpWebResponse = (HttpWebResponse) connection.GetResponse())
                using (var reader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // A WebException's server response is passed to the tracer along with the
                // exception, while other failures are logged without one; both paths rethrow.
                Tracer.Error($"Native call {nativeCall} failed", ex.Response, ex, this);
                throw;
            }
            catch (Exception ex)
            {
                Tracer.Error($"Native call {nativeCall} failed", ex, this);
                throw;
            }
        }
    }
}
