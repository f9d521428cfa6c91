/*
 * Copies a support live-chat record field by field into its UI brief, casting the status enum to
 * an int.
 */
using Lannoto.Contracts.Data.Support;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers
{
    public static class LiveChatMapper
    {
        public static LiveChatBrief Map(LiveChat liveChat)
        {
            return new LiveChatBrief
            {
                Availability = liveChat.Availability,
                Emails = liveChat.Emails,
                Enabled = liveChat.Enabled,
                KbLinks = liveChat.KbLinks,
                PhoneNumbers = liveChat.PhoneNumbers,
                Status = (int) liveChat.Status
            };
        }
    }
}
