/*
 * Names the five HTTP verbs a request can be sent with.
 */
namespace WelleRix.Sdk.Contracts.Data.Http
{
    public enum HttpMethodType
    {
        Get,

        Post,

        Put,

        Delete,

        Patch,
    }
}
