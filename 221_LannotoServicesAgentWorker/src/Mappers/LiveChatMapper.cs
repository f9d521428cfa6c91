using Lannoto.Contracts.Data.Support;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    /// <summary>
    /// Copies live chat data into its DTO, with the status enum turned into an int.
    /// </summary>
    public static class LiveChatMapper
    {
        /// <summary>
        /// Maps live chat data to live chat DTO.
        /// </summary>
        /// <param name="liveChat">The live chat data.</param>
        /// <returns></returns>
        public static LiveChatBrief Map(LiveChat liveChat)
        {
            return new LiveChatBrief()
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
