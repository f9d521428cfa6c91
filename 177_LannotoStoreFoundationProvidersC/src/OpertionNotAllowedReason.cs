/*
 * Lists reasons a store file operation is refused, with fixed numeric values.
 */
namespace Lannoto.Store.Foundation.Providers.Common
{
    public enum OpertionNotAllowedReason
    {
        ImmutabilityPolicy = 0,
        InvalidRetentionPeriodSet = 1,
    }
}
