/*
 * Serializable data contract that pairs an HTTP response body, held as a string, with its status
 * code.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HttpClient
{
    [DataContract]
    public class HttpResponse
    {
        [DataMember]
        public string Data { get; set; }
        
        [DataMember]
        public HttpStatusCode StatusCode { get; set; }
    }
}
