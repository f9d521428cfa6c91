// Stand-in for the Exchange Web Services bindings (eswrapper.ExchangeWebServices): mailbox folders.
namespace eswrapper.ExchangeWebServices
{
    using System.Xml.Serialization;

    [XmlInclude(typeof(FolderType))]
    [XmlInclude(typeof(CalendarFolderType))]
    [XmlInclude(typeof(ContactsFolderType))]
    [XmlInclude(typeof(TasksFolderType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class BaseFolderType
    {
        public FolderIdType FolderId;
        public FolderIdType ParentFolderId;
        public string FolderClass;
        public string DisplayName;
        public int TotalCount;
        [XmlIgnore] public bool TotalCountSpecified;
        public int ChildFolderCount;
        [XmlIgnore] public bool ChildFolderCountSpecified;
        [XmlElement("ExtendedProperty")]
        public ExtendedPropertyType[] ExtendedProperty;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FolderType : BaseFolderType
    {
        public int UnreadCount;
        [XmlIgnore] public bool UnreadCountSpecified;
    }

    [XmlType(Namespace = Ns.Types)]
    public class CalendarFolderType : BaseFolderType { }

    [XmlType(Namespace = Ns.Types)]
    public class ContactsFolderType : BaseFolderType { }

    [XmlType(Namespace = Ns.Types)]
    public class TasksFolderType : FolderType { }
}
