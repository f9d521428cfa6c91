/*
 * Two-state enum with False as 0, so an unset value reads False.
 */
namespace Lannoto.PortalModels.SubscriptionApi.TypeClasses
{
    public enum BlockOSResult
    {
        False = 0,
        True = 1
    }
}
