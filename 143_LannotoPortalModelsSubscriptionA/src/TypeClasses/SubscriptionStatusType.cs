/*
 * Declares an empty class with no members; status values are in the SubscriptionStatus enum.
 */
namespace Lannoto.PortalModels.SubscriptionApi.TypeClasses
{
    public class SubscriptionStatusType
    {

    }
}
