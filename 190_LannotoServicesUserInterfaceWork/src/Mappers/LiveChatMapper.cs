/*
 * Copies a live-chat contract into the UI brief field by field, turning the status enum into its
 * int value.
 */
using Lannoto.Contracts.Data.Support;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class LiveChatMapper
    {
        /// <summary>
        /// Status is the only converted field; every other value is assigned directly.
        /// </summary>
        public static LiveChatBrief Map(LiveChat liveChat)
        {
            return new LiveChatBrief
            {
                Availability = liveChat.Availability,
                Emails = liveChat.Emails,
                Enabled = liveChat.Enabled,
                KbLinks = liveChat.KbLinks,
                PhoneNumbers = liveChat.PhoneNumbers,
                Status = (int)liveChat.Status,
                TimeZone = liveChat.TimeZone
            };
        }
    }
}
