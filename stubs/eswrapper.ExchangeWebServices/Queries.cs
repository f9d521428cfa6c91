// Stand-in for the Exchange Web Services bindings (eswrapper.ExchangeWebServices): folder and item
// ids, response shapes, paging and the restrictions of FindFolder and FindItem.
namespace eswrapper.ExchangeWebServices
{
    using System.Xml.Serialization;

    [XmlInclude(typeof(FolderIdType))]
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class BaseFolderIdType { }

    [XmlType(Namespace = Ns.Types)]
    public class FolderIdType : BaseFolderIdType
    {
        [XmlAttribute] public string Id;
        [XmlAttribute] public string ChangeKey;
    }

    [XmlType(Namespace = Ns.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute] public DistinguishedFolderIdNameType Id;
        [XmlAttribute] public string ChangeKey;
    }

    [XmlType(Namespace = Ns.Types)]
    public class TargetFolderIdType
    {
        [XmlElement("DistinguishedFolderId", typeof(DistinguishedFolderIdType))]
        [XmlElement("FolderId", typeof(FolderIdType))]
        public BaseFolderIdType Item;
    }

    [XmlInclude(typeof(ItemIdType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class BaseItemIdType { }

    [XmlType(Namespace = Ns.Types)]
    public class ItemIdType : BaseItemIdType
    {
        [XmlAttribute] public string Id;
        [XmlAttribute] public string ChangeKey;
    }

    [XmlType(Namespace = Ns.Types)]
    public class RequestAttachmentIdType : BaseItemIdType
    {
        [XmlAttribute] public string Id;
    }

    [XmlType(Namespace = Ns.Types)]
    public class AttachmentIdType : RequestAttachmentIdType
    {
        [XmlAttribute] public string RootItemId;
        [XmlAttribute] public string RootItemChangeKey;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FolderResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
        [XmlArrayItem("ExtendedFieldURI", typeof(PathToExtendedFieldType), IsNullable = false)]
        [XmlArrayItem("FieldURI", typeof(PathToUnindexedFieldType), IsNullable = false)]
        public BasePathToElementType[] AdditionalProperties;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
        public BodyTypeResponseType BodyType;
        [XmlIgnore] public bool BodyTypeSpecified;
        [XmlArrayItem("ExtendedFieldURI", typeof(PathToExtendedFieldType), IsNullable = false)]
        [XmlArrayItem("FieldURI", typeof(PathToUnindexedFieldType), IsNullable = false)]
        public BasePathToElementType[] AdditionalProperties;
    }

    [XmlType(Namespace = Ns.Types)]
    public class AttachmentResponseShapeType
    {
        [XmlArrayItem("ExtendedFieldURI", typeof(PathToExtendedFieldType), IsNullable = false)]
        [XmlArrayItem("FieldURI", typeof(PathToUnindexedFieldType), IsNullable = false)]
        public BasePathToElementType[] AdditionalProperties;
    }

    [XmlInclude(typeof(PathToExtendedFieldType))]
    [XmlInclude(typeof(PathToUnindexedFieldType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class BasePathToElementType { }

    [XmlType(Namespace = Ns.Types)]
    public class PathToExtendedFieldType : BasePathToElementType
    {
        [XmlAttribute] public DistinguishedPropertySetType DistinguishedPropertySetId;
        [XmlIgnore] public bool DistinguishedPropertySetIdSpecified;
        [XmlAttribute] public string PropertySetId;
        [XmlAttribute] public string PropertyTag;
        [XmlAttribute] public string PropertyName;
        [XmlAttribute] public int PropertyId;
        [XmlIgnore] public bool PropertyIdSpecified;
        [XmlAttribute] public MapiPropertyTypeType PropertyType;
    }

    [XmlType(Namespace = Ns.Types)]
    public class PathToUnindexedFieldType : BasePathToElementType
    {
        [XmlAttribute] public UnindexedFieldURIType FieldURI;
    }

    [XmlType(Namespace = Ns.Types)]
    public abstract class BasePagingType
    {
        [XmlAttribute] public int MaxEntriesReturned;
        [XmlIgnore] public bool MaxEntriesReturnedSpecified;
    }

    [XmlType(Namespace = Ns.Types)]
    public class IndexedPageViewType : BasePagingType
    {
        [XmlAttribute] public int Offset;
        [XmlAttribute] public IndexBasePointType BasePoint;
    }

    [XmlType(Namespace = Ns.Types)]
    public class RestrictionType
    {
        [XmlElement("Contains", typeof(ContainsExpressionType))]
        [XmlElement("IsGreaterThanOrEqualTo", typeof(IsGreaterThanOrEqualToType))]
        public SearchExpressionType Item;
    }

    [XmlInclude(typeof(ContainsExpressionType))]
    [XmlInclude(typeof(IsGreaterThanOrEqualToType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class SearchExpressionType { }

    [XmlType(Namespace = Ns.Types)]
    public class ContainsExpressionType : SearchExpressionType
    {
        [XmlElement("ExtendedFieldURI", typeof(PathToExtendedFieldType))]
        [XmlElement("FieldURI", typeof(PathToUnindexedFieldType))]
        public BasePathToElementType Item;
        public ConstantValueType Constant;
        [XmlAttribute] public ContainmentModeType ContainmentMode;
        [XmlIgnore] public bool ContainmentModeSpecified;
        [XmlAttribute] public ContainmentComparisonType ContainmentComparison;
        [XmlIgnore] public bool ContainmentComparisonSpecified;
    }

    [XmlInclude(typeof(IsGreaterThanOrEqualToType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class TwoOperandExpressionType : SearchExpressionType
    {
        [XmlElement("ExtendedFieldURI", typeof(PathToExtendedFieldType))]
        [XmlElement("FieldURI", typeof(PathToUnindexedFieldType))]
        public BasePathToElementType Item;
        public FieldURIOrConstantType FieldURIOrConstant;
    }

    [XmlType(Namespace = Ns.Types)]
    public class IsGreaterThanOrEqualToType : TwoOperandExpressionType { }

    [XmlType(Namespace = Ns.Types)]
    public class FieldURIOrConstantType
    {
        [XmlElement("Constant", typeof(ConstantValueType))]
        [XmlElement("FieldURI", typeof(PathToUnindexedFieldType))]
        public object Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ConstantValueType
    {
        [XmlAttribute] public string Value;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FolderChangeType
    {
        [XmlElement("DistinguishedFolderId", typeof(DistinguishedFolderIdType))]
        [XmlElement("FolderId", typeof(FolderIdType))]
        public BaseFolderIdType Item;
        [XmlArrayItem("SetFolderField", typeof(SetFolderFieldType), IsNullable = false)]
        public FolderChangeDescriptionType[] Updates;
    }

    [XmlInclude(typeof(SetFolderFieldType))]
    [XmlType(Namespace = Ns.Types)]
    public abstract class FolderChangeDescriptionType
    {
        [XmlElement("ExtendedFieldURI", typeof(PathToExtendedFieldType))]
        [XmlElement("FieldURI", typeof(PathToUnindexedFieldType))]
        public BasePathToElementType Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class SetFolderFieldType : FolderChangeDescriptionType
    {
        [XmlElement("Folder", typeof(FolderType))]
        public BaseFolderType Item1;
    }
}
