namespace Lannoto.PortalModels.SubscriptionApi.TypeClasses
{
    public class EnduserSubscType
    {
        /// <summary>
        /// Only member is 1, so an unset field holds 0, which names no type.
        /// </summary>
        public enum EnduserSubscriptionType
        {
            Rentevan_Enduser = 1,
            // Appended for the licensing provider (210), which names it.
            PerVM = 2
        }
    }
}
