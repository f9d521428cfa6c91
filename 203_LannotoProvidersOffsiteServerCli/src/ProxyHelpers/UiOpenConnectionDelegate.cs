/*
 * Callback that receives a proxy of type T and returns nothing.
 */
namespace Lannoto.Providers.OffsiteServer.Client.ProxyHelpers
{
    public delegate void UiOpenConnectionDelegate<T>(T proxy);
}
