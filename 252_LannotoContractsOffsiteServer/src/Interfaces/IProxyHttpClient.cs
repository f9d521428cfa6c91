/*
 * Contracts for making HTTP calls that return a response string, and for building URLs from
 * connection details and converting values to and from JSON.
 */
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
namespace Lannoto.Contracts.OffsiteServer.Interfaces
{
    public interface IHttpClient
    {
        string InvokeHttpCall(HttpMethodType method, string url, string jsonParameters = null);
    }

    public interface IHttpClientHelper {
        string GetUrl(ControlConnectionDetails details, params string[] parameters);

        string ConvertUrlParameterToString<T>(T parameter);

        string ConvertToJson<T>(T parameters);

        T ConvertFromJson<T>(string json);
    }
}
