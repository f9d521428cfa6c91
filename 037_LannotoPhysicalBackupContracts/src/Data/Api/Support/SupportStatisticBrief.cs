/*
 * Support figures held as ready-made display strings.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Support
{
    public class SupportStatisticBrief
    {
        /// <summary>
        /// Fills each value with a fixed display string, so the figures show even when none are
        /// loaded; callers may overwrite them.
        /// </summary>
        public SupportStatisticBrief()
        {
            CustomerSatisfactionValue = "99%";
            PhoneResponseValue = "22 sec";
            EmailResponseValue = "< 1 hr";
            LiveChatResponseValue = "16 sec";
        }

        public string CustomerSatisfactionValue { get; set; }

        public string EmailResponseValue { get; set; }

        public string PhoneResponseValue { get; set; }

        public string LiveChatResponseValue { get; set; }
    }
}
