/*
 * Builds request URLs from connection details, turns single values into URL path segments, and
 * converts objects to and from JSON. GetUrl and ConvertUrlParameterToString produce the pieces of
 * a path. The two JSON methods pass objects to the injected IDataSerializer, one in each
 * direction.
 */
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using System;
using System.Linq;

namespace Lannoto.Providers.OffsiteServer.Client
{
    public class HttpClientHelper : IHttpClientHelper
    {
        private readonly IDataSerializer dataSerializer;

        public HttpClientHelper(IDataSerializer dataSerializer)
        {
            this.dataSerializer = dataSerializer;
        }
        public string GetUrl(ControlConnectionDetails details, params string[] parameters)
        {
            var urlBase = "";
            urlBase += (details.UseHttps) ? "https://" : "http://";
            urlBase += (string.IsNullOrEmpty(details.ServerAddress)) ? "LOCALHOST" : details.ServerAddress;
            // A port of 0 leaves the port out, so the scheme's default port is used.
            urlBase += (details.ServerPort == 0) ? "" : ":" + details.ServerPort.ToString();
            urlBase += (string.IsNullOrEmpty(details.BaseUrl)) ? "" : "/" + details.BaseUrl;
            return parameters.Aggregate(urlBase, (current, param) => current + "/" + param);
        }

        public string ConvertUrlParameterToString<T>(T parameter)
        {
            // Convert bool into 0 or 1
            if(typeof(T) == typeof(bool))
            {
                // A bool is sent as 1 or 0 rather than True or False.
                return (bool) ((object)parameter) ? "1" : "0";
            }

            // Convert DateTime to ISO Standard
            if(typeof(T) == typeof(DateTime))
            {
                var dateTime = (DateTime)((object)parameter);
                // With Unspecified kind the K specifier writes no offset, so such values throw
                // NotSupportedException instead. A Utc value ends in Z and a Local value ends in
                // an offset such as +02:00.
                if(dateTime.Kind == DateTimeKind.Unspecified)
                {
                    throw new NotSupportedException();
                }
                return dateTime.ToString(@"yyyy-MM-ddTHH\:mm\:ss.fffffffK");
            }

            return parameter.ToString();
        }

        public string ConvertToJson<T>(T parameters)
        {
            return dataSerializer.Serialize(parameters, false);
        }

        public T ConvertFromJson<T>(string json)
        {
            return dataSerializer.Deserialize<T>(json);
        }
    }
}
