/*
 * Callback that receives a proxy of type T and returns nothing.
 */
namespace Lannoto.Providers.OffsiteServer.Client.ProxyHelpers
{
    public delegate void ControlOpenConnectionDelegate<T>(T proxy);
}
