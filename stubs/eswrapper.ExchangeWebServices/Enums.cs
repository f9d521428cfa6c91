// Stand-in for the Exchange Web Services bindings (eswrapper.ExchangeWebServices): the schema's
// enumerations, with the values the product names or parses.
namespace eswrapper.ExchangeWebServices
{
    using System.Xml.Serialization;

    [XmlType(Namespace = Ns.Types)]
    public enum ExchangeVersionType
    {
        Exchange2007,
        Exchange2007_SP1,
        Exchange2010,
        Exchange2010_SP1,
        Exchange2010_SP2,
        Exchange2013
    }

    /// <summary>
    /// The real schema lists more distinguished folders than this stub, junkemail among them. When
    /// XmlSerializer reads a value missing from this enum, it throws instead of parsing it.
    /// </summary>
    [XmlType(Namespace = Ns.Types)]
    public enum DistinguishedFolderIdNameType
    {
        calendar,
        contacts,
        deleteditems,
        drafts,
        inbox,
        journal,
        notes,
        outbox,
        sentitems,
        tasks,
        msgfolderroot,
        publicfoldersroot,
        root
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = Ns.Types)]
    public enum BodyTypeResponseType
    {
        Best,
        HTML,
        Text
    }

    [XmlType(Namespace = Ns.Types)]
    public enum BodyTypeType
    {
        HTML,
        Text
    }

    [XmlType(Namespace = Ns.Types)]
    public enum FolderQueryTraversalType
    {
        Shallow,
        Deep,
        SoftDeleted
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlType(Namespace = Ns.Types)]
    public enum IndexBasePointType
    {
        Beginning,
        End
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DisposalType
    {
        HardDelete,
        SoftDelete,
        MoveToDeletedItems
    }

    [XmlType(Namespace = Ns.Types)]
    public enum CalendarItemCreateOrDeleteOperationType
    {
        SendToNone,
        SendOnlyToAll,
        SendToAllAndSaveCopy
    }

    [XmlType(Namespace = Ns.Types)]
    public enum MessageDispositionType
    {
        SaveOnly,
        SendOnly,
        SendAndSaveCopy
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// The real schema defines hundreds of response codes, and this stub keeps only ten.
    /// XmlSerializer throws on a response whose code is not listed here, where the real binding
    /// would parse it.
    /// </summary>
    [XmlType(Namespace = Ns.Messages)]
    public enum ResponseCodeType
    {
        NoError,
        ErrorCannotCreateCalendarItemInNonCalendarFolder,
        ErrorCannotCreateContactInNonContactFolder,
        ErrorCannotCreatePostItemInNonMailFolder,
        ErrorCannotCreateTaskInNonTaskFolder,
        ErrorFolderExists,
        ErrorInternalServerError,
        ErrorItemNotFound,
        ErrorFolderNotFound,
        ErrorAccessDenied
    }

    /// <summary>
    /// The real enumeration maps every indexed-free field path through XmlEnum. This stub has only
    /// these two, so no other field path can be named or read back.
    /// </summary>
    [XmlType(Namespace = Ns.Types)]
    public enum UnindexedFieldURIType
    {
        [XmlEnum("folder:DisplayName")]
        folderDisplayName,
        [XmlEnum("item:DateTimeCreated")]
        itemDateTimeCreated
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DistinguishedPropertySetType
    {
        Meeting,
        Appointment,
        Common,
        PublicStrings,
        Address,
        InternetHeaders,
        CalendarAssistant,
        UnifiedMessaging,
        Task
    }

    [XmlType(Namespace = Ns.Types)]
    public enum MapiPropertyTypeType
    {
        ApplicationTime,
        ApplicationTimeArray,
        Binary,
        BinaryArray,
        Boolean,
        CLSID,
        CLSIDArray,
        Currency,
        CurrencyArray,
        Double,
        DoubleArray,
        Error,
        Float,
        FloatArray,
        Integer,
        IntegerArray,
        Long,
        LongArray,
        Null,
        Object,
        ObjectArray,
        Short,
        ShortArray,
        SystemTime,
        SystemTimeArray,
        String,
        StringArray
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ContainmentModeType
    {
        FullString,
        Prefixed,
        Substring,
        PrefixOnWords,
        ExactPhrase
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ContainmentComparisonType
    {
        Exact,
        IgnoreCase,
        IgnoreNonSpacingCharacters,
        Loose,
        IgnoreCaseAndNonSpacingCharacters,
        LooseAndIgnoreCase,
        LooseAndIgnoreNonSpace,
        LooseAndIgnoreCaseAndIgnoreNonSpace
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ImportanceChoicesType
    {
        Low,
        Normal,
        High
    }

    [XmlType(Namespace = Ns.Types)]
    public enum SensitivityChoicesType
    {
        Normal,
        Personal,
        Private,
        Confidential
    }

    [XmlType(Namespace = Ns.Types)]
    public enum CalendarItemTypeType
    {
        Single,
        Occurrence,
        Exception,
        RecurringMaster
    }

    [XmlType(Namespace = Ns.Types)]
    public enum LegacyFreeBusyType
    {
        Free,
        Tentative,
        Busy,
        OOF,
        NoData
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ResponseTypeType
    {
        Unknown,
        Organizer,
        Tentative,
        Accept,
        Decline,
        NoResponseReceived
    }

    [XmlType(Namespace = Ns.Types)]
    public enum MailboxTypeType
    {
        Mailbox,
        PublicDL,
        PrivateDL,
        Contact,
        PublicFolder,
        Unknown,
        OneOff
    }

    [XmlType(Namespace = Ns.Types)]
    public enum EmailAddressKeyType
    {
        EmailAddress1,
        EmailAddress2,
        EmailAddress3
    }

    [XmlType(Namespace = Ns.Types)]
    public enum TaskStatusType
    {
        NotStarted,
        InProgress,
        Completed,
        WaitingOnOthers,
        Deferred
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DayOfWeekType
    {
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday,
        Day,
        Weekday,
        WeekendDay
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DayOfWeekIndexType
    {
        First,
        Second,
        Third,
        Fourth,
        Last
    }

    [XmlType(Namespace = Ns.Types)]
    public enum MonthNamesType
    {
        January,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December
    }
}
