/*
 * Enumerates four healing modes; SeparateLifetime is the default, zero.
 */
namespace Lannoto.Store.Foundation.Providers.Common
{
    public enum HealingMode
    {
        SeparateLifetime,
        ContinuedLifetime,
        Always,
        NoCaching,
    }
}
