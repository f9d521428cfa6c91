/*
 * Plain enum of subscription kinds without data contract attributes; Unknown is zero.
 */
namespace Lannoto.Contracts.Data.Licensing
{
    public enum EndUserSubscriptionType
    {
        Unknown,
        Rentevan
    }
}
