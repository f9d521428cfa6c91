// Stand-in for the Exchange Web Services bindings (eswrapper.ExchangeWebServices): items (mail,
// posts, appointments, contacts, tasks), their bodies, recipients, extended MAPI properties and
// attachments.
namespace eswrapper.ExchangeWebServices
{
    using System;
    using System.Xml.Serialization;

    [XmlType(Namespace = Ns.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// The real schema's choice also lists DistributionList and the meeting message, request,
        /// response and cancellation elements. XmlSerializer silently skips those unknown elements
        /// here, so such items are dropped rather than returned.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        [XmlElement("Contact", typeof(ContactItemType))]
        [XmlElement("Item", typeof(ItemType))]
        [XmlElement("Message", typeof(MessageType))]
        [XmlElement("PostItem", typeof(PostItemType))]
        [XmlElement("Task", typeof(TaskType))]
        public ItemType[] Items;
    }

    [XmlType(Namespace = Ns.Types)]
    public class NonEmptyArrayOfAllItemsType
    {
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        [XmlElement("Contact", typeof(ContactItemType))]
        [XmlElement("Item", typeof(ItemType))]
        [XmlElement("Message", typeof(MessageType))]
        [XmlElement("PostItem", typeof(PostItemType))]
        [XmlElement("Task", typeof(TaskType))]
        public ItemType[] Items;
    }

    [XmlInclude(typeof(MessageType))]
    [XmlInclude(typeof(PostItemType))]
    [XmlInclude(typeof(CalendarItemType))]
    [XmlInclude(typeof(ContactItemType))]
    [XmlInclude(typeof(TaskType))]
    [XmlType(Namespace = Ns.Types)]
    public class ItemType
    {
        public ItemIdType ItemId;
        public FolderIdType ParentFolderId;
        public string ItemClass;
        public string Subject;
        public SensitivityChoicesType Sensitivity;
        [XmlIgnore] public bool SensitivitySpecified;
        public BodyType Body;
        [XmlArrayItem("FileAttachment", typeof(FileAttachmentType), IsNullable = false)]
        [XmlArrayItem("ItemAttachment", typeof(ItemAttachmentType), IsNullable = false)]
        public AttachmentType[] Attachments;
        public DateTime DateTimeReceived;
        [XmlIgnore] public bool DateTimeReceivedSpecified;
        public int Size;
        [XmlIgnore] public bool SizeSpecified;
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories;
        public ImportanceChoicesType Importance;
        [XmlIgnore] public bool ImportanceSpecified;
        public bool IsDraft;
        [XmlIgnore] public bool IsDraftSpecified;
        public DateTime DateTimeSent;
        [XmlIgnore] public bool DateTimeSentSpecified;
        public DateTime DateTimeCreated;
        [XmlIgnore] public bool DateTimeCreatedSpecified;
        public DateTime ReminderDueBy;
        [XmlIgnore] public bool ReminderDueBySpecified;
        public bool ReminderIsSet;
        [XmlIgnore] public bool ReminderIsSetSpecified;
        public string ReminderMinutesBeforeStart;
        public string DisplayCc;
        public string DisplayTo;
        public bool HasAttachments;
        [XmlIgnore] public bool HasAttachmentsSpecified;
        [XmlElement("ExtendedProperty")]
        public ExtendedPropertyType[] ExtendedProperty;
        public string Culture;
    }

    [XmlType(Namespace = Ns.Types)]
    public class MessageType : ItemType
    {
        public SingleRecipientType Sender;
        [XmlArrayItem("Mailbox", IsNullable = false)]
        public EmailAddressType[] ToRecipients;
        [XmlArrayItem("Mailbox", IsNullable = false)]
        public EmailAddressType[] CcRecipients;
        [XmlArrayItem("Mailbox", IsNullable = false)]
        public EmailAddressType[] BccRecipients;
        public bool IsRead;
        [XmlIgnore] public bool IsReadSpecified;
        public SingleRecipientType From;
        [XmlArrayItem("Mailbox", IsNullable = false)]
        public EmailAddressType[] ReplyTo;
        public string ConversationTopic;
    }

    [XmlType(Namespace = Ns.Types)]
    public class PostItemType : ItemType
    {
        public SingleRecipientType From;
        public SingleRecipientType Sender;
        public bool IsRead;
        [XmlIgnore] public bool IsReadSpecified;
    }

    [XmlType(Namespace = Ns.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start;
        [XmlIgnore] public bool StartSpecified;
        public DateTime End;
        [XmlIgnore] public bool EndSpecified;
        public bool IsAllDayEvent;
        [XmlIgnore] public bool IsAllDayEventSpecified;
        public LegacyFreeBusyType LegacyFreeBusyStatus;
        [XmlIgnore] public bool LegacyFreeBusyStatusSpecified;
        public string Location;
        public bool IsRecurring;
        [XmlIgnore] public bool IsRecurringSpecified;
        public ResponseTypeType MyResponseType;
        [XmlIgnore] public bool MyResponseTypeSpecified;
        public SingleRecipientType Organizer;
        [XmlArrayItem("Attendee", IsNullable = false)]
        public AttendeeType[] RequiredAttendees;
        [XmlArrayItem("Attendee", IsNullable = false)]
        public AttendeeType[] OptionalAttendees;
        [XmlArrayItem("Attendee", IsNullable = false)]
        public AttendeeType[] Resources;
        public string Duration;
        public string TimeZone;
        public int ConferenceType;
        [XmlIgnore] public bool ConferenceTypeSpecified;
        public RecurrenceType Recurrence;
        public TimeZoneType MeetingTimeZone;
        public bool IsOnlineMeeting;
        [XmlIgnore] public bool IsOnlineMeetingSpecified;
        public string NetShowUrl;
        [XmlElement("CalendarItemType")]
        public CalendarItemTypeType CalendarItemType1;
        [XmlIgnore] public bool CalendarItemType1Specified;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ContactItemType : ItemType
    {
        public string FileAs;
        public string DisplayName;
        public string GivenName;
        public string Initials;
        public string MiddleName;
        public string Nickname;
        public string CompanyName;
        [XmlArrayItem("Entry", IsNullable = false)]
        public EmailAddressDictionaryEntryType[] EmailAddresses;
        public string JobTitle;
        public string Department;
        public string Manager;
        public string Mileage;
        public string OfficeLocation;
        public string Surname;
        public string Generation;
        public DateTime Birthday;
        [XmlIgnore] public bool BirthdaySpecified;
        public DateTime WeddingAnniversary;
        [XmlIgnore] public bool WeddingAnniversarySpecified;
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Companies;
        public bool HasPicture;
        [XmlIgnore] public bool HasPictureSpecified;
    }

    [XmlType(Namespace = Ns.Types)]
    public class TaskType : ItemType
    {
        public int ActualWork;
        [XmlIgnore] public bool ActualWorkSpecified;
        public DateTime AssignedTime;
        [XmlIgnore] public bool AssignedTimeSpecified;
        public string BillingInformation;
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Companies;
        public DateTime CompleteDate;
        [XmlIgnore] public bool CompleteDateSpecified;
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Contacts;
        public DateTime DueDate;
        [XmlIgnore] public bool DueDateSpecified;
        public bool IsComplete;
        [XmlIgnore] public bool IsCompleteSpecified;
        public bool IsRecurring;
        [XmlIgnore] public bool IsRecurringSpecified;
        public bool IsTeamTask;
        [XmlIgnore] public bool IsTeamTaskSpecified;
        public string Mileage;
        public string Owner;
        public double PercentComplete;
        [XmlIgnore] public bool PercentCompleteSpecified;
        public TaskRecurrenceType Recurrence;
        public DateTime StartDate;
        [XmlIgnore] public bool StartDateSpecified;
        public TaskStatusType Status;
        [XmlIgnore] public bool StatusSpecified;
        public int TotalWork;
        [XmlIgnore] public bool TotalWorkSpecified;
    }

    [XmlType(Namespace = Ns.Types)]
    public class BodyType
    {
        [XmlAttribute("BodyType")]
        public BodyTypeType BodyType1;
        [XmlText]
        public string Value;
    }

    [XmlType(Namespace = Ns.Types)]
    public class EmailAddressType
    {
        public string Name;
        public string EmailAddress;
        public string RoutingType;
        public MailboxTypeType MailboxType;
        [XmlIgnore] public bool MailboxTypeSpecified;
        public ItemIdType ItemId;
    }

    [XmlType(Namespace = Ns.Types)]
    public class SingleRecipientType
    {
        [XmlElement("Mailbox")]
        public EmailAddressType Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class AttendeeType
    {
        public EmailAddressType Mailbox;
        public ResponseTypeType ResponseType;
        [XmlIgnore] public bool ResponseTypeSpecified;
    }

    [XmlType(Namespace = Ns.Types)]
    public class EmailAddressDictionaryEntryType
    {
        [XmlAttribute] public EmailAddressKeyType Key;
        [XmlText] public string Value;
    }

    [XmlType(Namespace = Ns.Types)]
    public class TimeZoneType
    {
        [XmlElement(DataType = "duration")]
        public string BaseOffset;
        [XmlAttribute] public string TimeZoneName;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ExtendedPropertyType
    {
        public PathToExtendedFieldType ExtendedFieldURI;
        [XmlElement("Value", typeof(string))]
        [XmlElement("Values", typeof(NonEmptyArrayOfPropertyValuesType))]
        public object Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class NonEmptyArrayOfPropertyValuesType
    {
        [XmlElement("Value")]
        public string[] Items;
    }

    [XmlInclude(typeof(FileAttachmentType))]
    [XmlInclude(typeof(ItemAttachmentType))]
    [XmlType(Namespace = Ns.Types)]
    public class AttachmentType
    {
        public AttachmentIdType AttachmentId;
        public string Name;
        public string ContentType;
        public string ContentId;
        public string ContentLocation;
        public int Size;
        [XmlIgnore] public bool SizeSpecified;
        public bool IsInline;
        [XmlIgnore] public bool IsInlineSpecified;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FileAttachmentType : AttachmentType
    {
        public bool IsContactPhoto;
        [XmlIgnore] public bool IsContactPhotoSpecified;
        [XmlElement(DataType = "base64Binary")]
        public byte[] Content;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemAttachmentType : AttachmentType
    {
        /// <summary>
        /// Here too, only six element names are mapped. An attached meeting request or distribution
        /// list comes back with Item left null, where the real binding would fill it.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        [XmlElement("Contact", typeof(ContactItemType))]
        [XmlElement("Item", typeof(ItemType))]
        [XmlElement("Message", typeof(MessageType))]
        [XmlElement("PostItem", typeof(PostItemType))]
        [XmlElement("Task", typeof(TaskType))]
        public ItemType Item;
    }
}
