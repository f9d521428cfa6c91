// Stand-in for the Exchange Web Services bindings (eswrapper.ExchangeWebServices): the SOAP headers
// and the request and response messages of the operations the mail store reader calls.
namespace eswrapper.ExchangeWebServices
{
    using System.Xml.Serialization;

    [XmlType(Namespace = Ns.Types)]
    [XmlRoot(Namespace = Ns.Types, IsNullable = false)]
    public class ExchangeImpersonationType : System.Web.Services.Protocols.SoapHeader
    {
        public ConnectingSIDType ConnectingSID;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ConnectingSIDType
    {
        [XmlElement("PrimarySmtpAddress", typeof(string))]
        [XmlElement("PrincipalName", typeof(string))]
        [XmlElement("SID", typeof(string))]
        [XmlElement("SmtpAddress", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;

        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = Ns.Types, IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        PrimarySmtpAddress,
        PrincipalName,
        SID,
        SmtpAddress
    }

    [XmlType(Namespace = Ns.Types)]
    [XmlRoot(Namespace = Ns.Types, IsNullable = false)]
    public class RequestServerVersion : System.Web.Services.Protocols.SoapHeader
    {
        [XmlAttribute]
        public ExchangeVersionType Version;
    }

    [XmlType(Namespace = Ns.Types)]
    [XmlRoot(Namespace = Ns.Types, IsNullable = false)]
    public class ServerVersionInfo : System.Web.Services.Protocols.SoapHeader
    {
        [XmlAttribute]
        public int MajorVersion;
        [XmlAttribute]
        public int MinorVersion;
        [XmlAttribute]
        public int MajorBuildNumber;
        [XmlAttribute]
        public int MinorBuildNumber;
        [XmlAttribute]
        public string Version;
    }

    [XmlType(Namespace = Ns.Messages)]
    public abstract class BaseRequestType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindFolderType : BaseRequestType
    {
        public FolderResponseShapeType FolderShape;
        public RestrictionType Restriction;
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("FolderId", typeof(FolderIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds;
        [XmlAttribute]
        public FolderQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemType : BaseRequestType
    {
        public ItemResponseShapeType ItemShape;
        /// <summary>
        /// Only the indexed page view is mapped in this slot. The generated FindItemType also
        /// accepts fractional page, calendar and contacts views here, and it carries grouping, sort
        /// order and query string fields that this stub lacks.
        /// </summary>
        [XmlElement("IndexedPageItemView", typeof(IndexedPageViewType))]
        public object Item;
        public RestrictionType Restriction;
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("FolderId", typeof(FolderIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds;
        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class GetFolderType : BaseRequestType
    {
        public FolderResponseShapeType FolderShape;
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("FolderId", typeof(FolderIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderIdType[] FolderIds;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class GetItemType : BaseRequestType
    {
        public ItemResponseShapeType ItemShape;
        [XmlArrayItem("ItemId", typeof(ItemIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseItemIdType[] ItemIds;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class GetAttachmentType : BaseRequestType
    {
        public AttachmentResponseShapeType AttachmentShape;
        [XmlArrayItem("AttachmentId", Namespace = Ns.Types, IsNullable = false)]
        public RequestAttachmentIdType[] AttachmentIds;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class CreateItemType : BaseRequestType
    {
        public TargetFolderIdType SavedItemFolderId;
        public NonEmptyArrayOfAllItemsType Items;
        [XmlAttribute]
        public MessageDispositionType MessageDisposition;
        [XmlIgnore]
        public bool MessageDispositionSpecified;
        [XmlAttribute]
        public CalendarItemCreateOrDeleteOperationType SendMeetingInvitations;
        [XmlIgnore]
        public bool SendMeetingInvitationsSpecified;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class CreateAttachmentType : BaseRequestType
    {
        public ItemIdType ParentItemId;
        [XmlArrayItem("FileAttachment", typeof(FileAttachmentType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("ItemAttachment", typeof(ItemAttachmentType), Namespace = Ns.Types, IsNullable = false)]
        public AttachmentType[] Attachments;
    }

    [XmlType(Namespace = Ns.Messages)]
    public abstract class BaseMoveCopyItemType : BaseRequestType
    {
        public TargetFolderIdType ToFolderId;
        [XmlArrayItem("ItemId", typeof(ItemIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseItemIdType[] ItemIds;
        public bool ReturnNewItemIds;
        [XmlIgnore]
        public bool ReturnNewItemIdsSpecified;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class MoveItemType : BaseMoveCopyItemType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class CopyItemType : BaseMoveCopyItemType
    {
    }

    [XmlType(Namespace = Ns.Messages)]
    public class DeleteItemType : BaseRequestType
    {
        [XmlArrayItem("ItemId", typeof(ItemIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseItemIdType[] ItemIds;
        [XmlAttribute]
        public DisposalType DeleteType;
        [XmlAttribute]
        public CalendarItemCreateOrDeleteOperationType SendMeetingCancellations;
        [XmlIgnore]
        public bool SendMeetingCancellationsSpecified;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class CreateFolderType : BaseRequestType
    {
        public TargetFolderIdType ParentFolderId;
        [XmlArrayItem("Folder", typeof(FolderType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderType[] Folders;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class CopyFolderType : BaseRequestType
    {
        public TargetFolderIdType ToFolderId;
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("FolderId", typeof(FolderIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderIdType[] FolderIds;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class DeleteFolderType : BaseRequestType
    {
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("FolderId", typeof(FolderIdType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderIdType[] FolderIds;
        [XmlAttribute]
        public DisposalType DeleteType;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class UpdateFolderType : BaseRequestType
    {
        [XmlArrayItem("FolderChange", Namespace = Ns.Types, IsNullable = false)]
        public FolderChangeType[] FolderChanges;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class ResponseMessageType
    {
        public string MessageText;
        public ResponseCodeType ResponseCode;
        [XmlIgnore]
        public bool ResponseCodeSpecified;
        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FolderInfoResponseMessageType : ResponseMessageType
    {
        /// <summary>
        /// The generated class also maps SearchFolder into this array, but this stub does not.
        /// </summary>
        [XmlArrayItem("Folder", typeof(FolderType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("CalendarFolder", typeof(CalendarFolderType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("ContactsFolder", typeof(ContactsFolderType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("TasksFolder", typeof(TasksFolderType), Namespace = Ns.Types, IsNullable = false)]
        public BaseFolderType[] Folders;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindFolderResponseMessageType : ResponseMessageType
    {
        public FindFolderParentType RootFolder;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FindFolderParentType
    {
        /// <summary>
        /// SearchFolder is not mapped here, unlike in the generated class. This stub also omits
        /// paging attributes such as IncludesLastItemInRange and TotalItemsInView, which the
        /// generated parent type carries.
        /// </summary>
        [XmlArrayItem("Folder", typeof(FolderType), IsNullable = false)]
        [XmlArrayItem("CalendarFolder", typeof(CalendarFolderType), IsNullable = false)]
        [XmlArrayItem("ContactsFolder", typeof(ContactsFolderType), IsNullable = false)]
        [XmlArrayItem("TasksFolder", typeof(TasksFolderType), IsNullable = false)]
        public BaseFolderType[] Folders;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only Items is mapped. The generated class also accepts Groups for grouped results and
        /// carries the paging attributes IndexedPagingOffset, IncludesLastItemInRange and
        /// TotalItemsInView.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class ItemInfoResponseMessageType : ResponseMessageType
    {
        public ArrayOfRealItemsType Items;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class AttachmentInfoResponseMessageType : ResponseMessageType
    {
        [XmlArrayItem("FileAttachment", typeof(FileAttachmentType), Namespace = Ns.Types, IsNullable = false)]
        [XmlArrayItem("ItemAttachment", typeof(ItemAttachmentType), Namespace = Ns.Types, IsNullable = false)]
        public AttachmentType[] Attachments;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Just fourteen response message kinds are mapped, each paired with a value in
        /// ItemsChoiceType. The generated class and its choice enum list the response messages of
        /// many more EWS operations.
        /// </summary>
        [XmlElement("CopyFolderResponseMessage", typeof(FolderInfoResponseMessageType))]
        [XmlElement("CopyItemResponseMessage", typeof(ItemInfoResponseMessageType))]
        [XmlElement("CreateAttachmentResponseMessage", typeof(AttachmentInfoResponseMessageType))]
        [XmlElement("CreateFolderResponseMessage", typeof(FolderInfoResponseMessageType))]
        [XmlElement("CreateItemResponseMessage", typeof(ItemInfoResponseMessageType))]
        [XmlElement("DeleteFolderResponseMessage", typeof(ResponseMessageType))]
        [XmlElement("DeleteItemResponseMessage", typeof(ResponseMessageType))]
        [XmlElement("FindFolderResponseMessage", typeof(FindFolderResponseMessageType))]
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        [XmlElement("GetAttachmentResponseMessage", typeof(AttachmentInfoResponseMessageType))]
        [XmlElement("GetFolderResponseMessage", typeof(FolderInfoResponseMessageType))]
        [XmlElement("GetItemResponseMessage", typeof(ItemInfoResponseMessageType))]
        [XmlElement("MoveItemResponseMessage", typeof(ItemInfoResponseMessageType))]
        [XmlElement("UpdateFolderResponseMessage", typeof(FolderInfoResponseMessageType))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public ResponseMessageType[] Items;

        [XmlElement("ItemsElementName")]
        [XmlIgnore]
        public ItemsChoiceType[] ItemsElementName;
    }

    [XmlType(Namespace = Ns.Messages, IncludeInSchema = false)]
    public enum ItemsChoiceType
    {
        CopyFolderResponseMessage,
        CopyItemResponseMessage,
        CreateAttachmentResponseMessage,
        CreateFolderResponseMessage,
        CreateItemResponseMessage,
        DeleteFolderResponseMessage,
        DeleteItemResponseMessage,
        FindFolderResponseMessage,
        FindItemResponseMessage,
        GetAttachmentResponseMessage,
        GetFolderResponseMessage,
        GetItemResponseMessage,
        MoveItemResponseMessage,
        UpdateFolderResponseMessage
    }

    [XmlType(Namespace = Ns.Messages)]
    public class BaseResponseMessageType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindFolderResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class GetFolderResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class GetItemResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class GetAttachmentResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class CreateItemResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class CreateAttachmentResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class MoveItemResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class CopyItemResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class DeleteItemResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class CreateFolderResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class CopyFolderResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class DeleteFolderResponseType : BaseResponseMessageType { }

    [XmlType(Namespace = Ns.Messages)]
    public class UpdateFolderResponseType : BaseResponseMessageType { }
}

namespace eswrapper.ExchangeWebServices
{
    using System.Xml.Serialization;

    // Results of the operations whose completion events the product's proxy part declares
    // (ESClientProxy.cs); the product calls none of these operations.
    [XmlType(Namespace = Ns.Messages)] public class DisconnectPhoneCallResponseMessageType : ResponseMessageType { }
    /// <summary>
    /// Here these types carry only the base response fields, whereas the generated types add each
    /// operation's own result data.
    /// </summary>
    [XmlType(Namespace = Ns.Messages)] public class GetSharingMetadataResponseMessageType : ResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class RefreshSharingFolderResponseMessageType : ResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class GetSharingFolderResponseMessageType : ResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class GetRoomListsResponseMessageType : ResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class GetRoomsResponseMessageType : ResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class FindMessageTrackingReportResponseMessageType : ResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class GetMessageTrackingReportResponseMessageType : ResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class FindConversationResponseMessageType : ResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class ApplyConversationActionResponseType : BaseResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class GetInboxRulesResponseType : ResponseMessageType { }
    [XmlType(Namespace = Ns.Messages)] public class UpdateInboxRulesResponseType : ResponseMessageType { }
}
