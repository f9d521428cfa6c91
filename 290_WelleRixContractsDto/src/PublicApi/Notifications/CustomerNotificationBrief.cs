/*
 * Links a notification recipient to an entity and a contact, with a deletion flag.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Notifications
{
    public class CustomerNotificationBrief
    {
        public string NotificationRecipientId { get; set; }
        public string NotificationEntityId { get; set; }
        
        public string EntityId { get; set; }
        
        public string ContactId { get; set; }
        /// <summary>
        /// This flag is nullable, so unlike CcEu on NotificationSettingBrief it can be left unset.
        /// </summary>
        public bool? CcEu { get; set; }
        public bool MarkForDeletion { get; set; }
        
    }
}
