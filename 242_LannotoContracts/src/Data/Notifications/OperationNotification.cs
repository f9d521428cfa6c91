/*
 * Holds the XML-serializable result of one job operation: backup counters, sizes, flags and
 * identifiers for the host and job. Dates live as strings in a fixed "yyyy-MM-dd HH-mm-ss" form
 * and are read through DateTime properties that parse them, fall back to culture parsing and
 * rewrite the string into the fixed form. The duration is serialized through a string property,
 * and the module name and hash are serialized through properties that wrap fields initialised to
 * empty strings. A second path writes and reads the same values by name through GetObjectData and
 * the SerializationInfo constructor. CompareTo orders notifications by parsed snapshot time.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Contracts.Data.Notifications
{
    /// <summary>
    /// Operation Notification
    /// </summary>
    [Serializable]
    [XmlRoot("VellarelResults")]
    public class OperationNotification : IComparable<OperationNotification>
    {
        /// <summary>
        /// Raw serialized form of the snapshot time; the SnapshotTime property parses and writes
        /// it, so code should go through that property.
        /// </summary>
        [XmlElement("SnapshotTime")]
        public string snapshotTime;         // DateTime.ToString("yyyy-MM-dd HH-mm-ss")

        /// <summary>
        /// Not serialized directly; XmlDuration carries it as text.
        /// </summary>
        [XmlIgnore]
        public TimeSpan SnapshotDuration;

        [XmlElement("VSSResult")]
        public SnapshotResult VSSResult;

        [XmlElement("SnapshotResult")]
        public BaseResult SnapshotResult;

        [XmlElement("ErrNo")]
        public Int32 ErrNo;

        [XmlElement("ChangeInLatest")]
        public Int64 ChangeInLatest;

        [XmlElement("ChangeInLatestCompressed")]
        public Int64 ChangeInLatestCompressed;

        [XmlElement("SizeOfLatest")]
        public Int64 SizeOfLatest;

        [XmlElement("ChangeInHistory")]
        public Int64 ChangeInHistory;

        [XmlElement("SizeOfHistory")]
        public Int64 SizeOfHistory;

        [XmlElement("GenericCounter")]
        public Int32 GenericCounter;

        [XmlElement("FileCount")]
        public Int64 FileCount;

        [XmlElement("TotalChanges")]
        public Int32 TotalChanges;

        [XmlElement("TotalTreeViewOperations")]
        public Int32 TotalTreeViewOperations;

        [XmlElement("TotalErrors")]
        public Int32 TotalErrors;

        [XmlElement("Deleted")]
        public Boolean Deleted;

        [XmlElement("Maintained")]
        public Boolean Maintained;

        [XmlElement("ManualSizeMaintained")]
        public Boolean ManualSizeMaintained;

        [XmlElement("HistorySizeMaintained")]
        public Boolean HistorySizeMaintained;

        [XmlElement("FirstBackup")]
        public Boolean FirstBackup;

        [XmlElement("TreeViewChanged")]
        public Boolean TreeViewChanged;

        [XmlElement("ManualBackup")]
        public Boolean ManualBackup;

        [XmlElement("PostponedFrom")]
        public string postponedFrom;             // DateTime.ToString("yyyy-MM-dd HH-mm-ss")

        [XmlIgnore]
        public string moduleName = "";

        [XmlIgnore]
        public string ecHash = "";

        [XmlElement("JobId")]
        public string JobId;

        [XmlElement("HostName")]
        public string HostName;

        [XmlElement("Label")]
        public string Label;

        [XmlElement("HasWarnings")]
        public bool HasWarnings { get; set; }

        /// <summary>
        /// The XML element names do not follow the field names: this field is written as
        /// DailyEmail, and the next field as DailyDigest.
        /// </summary>
        [XmlElement("DailyEmail")]
        public bool SendToDailyEmailReport;

        [XmlElement("DailyDigest")]
        public bool SendToEmailNotification;

        [XmlElement("IsHostDisconnection")]
        public bool IsHostDisconnection;

        [XmlElement("IsRetention")]
        public Boolean IsRetention;

        [XmlElement("JobOperationType")]
        public JobOperationType JobOperationType;

        [XmlIgnore]
        public DateTime SnapshotTime
        {
            get
            {
                try
                {
                    DateTime currdate;
                    // An empty string skips both parses. A null string fails both, because
                    // TryParseExact and TryParse return false on null, so it also ends as
                    // DateTime.MinValue.
                    if (snapshotTime != "" && DateTime.TryParseExact(snapshotTime, "yyyy-MM-dd HH-mm-ss", new CultureInfo("en-US"), DateTimeStyles.None, out currdate))
                    {
                        return currdate;
                    }
                    else if (snapshotTime != "" && DateTime.TryParse(snapshotTime, out currdate))
                    {
                        // The getter has a side effect: after a fallback parse it rewrites the
                        // backing string into the exact format, so the next read takes the first
                        // branch. A time of 14:05:09 is stored as 14-05-09.
                        snapshotTime = currdate.ToString("yyyy-MM-dd HH-mm-ss");
                        return currdate;
                    }
                    else
                    {
                        // Unparsable or empty text reads as DateTime.MinValue, the same value the
                        // constructor stores, so callers cannot tell "unset" from "bad text".
                        return DateTime.MinValue;
                    }
                }
                catch
                {
                    return DateTime.MinValue;
                }
            }
            set
            {
                try
                {
                    // The hyphenated time separator keeps the text in the exact form that the
                    // first parse branch expects.
                    snapshotTime = value.ToString("yyyy-MM-dd HH-mm-ss");
                }
                catch
                {
                    snapshotTime = "";
                }
            }
        }

        [XmlElement("SnapshotDuration")]
        public string XmlDuration
        {
            // TimeSpan.ToString gives the constant "c" layout; 90 seconds becomes "00:01:30",
            // which TimeSpan.Parse reads back unchanged.
            get { return SnapshotDuration.ToString(); }
            // TimeSpan.Parse throws on null or malformed text, so a bad SnapshotDuration element
            // stops the whole deserialization instead of giving a default.
            set { SnapshotDuration = TimeSpan.Parse(value); }
        }

        [XmlIgnore]
        public DateTime PostponedFrom
        {
            get
            {
                try
                {
                    DateTime currdate;
                    // Follows the same rules as SnapshotTime: exact parse first, then culture
                    // parse, otherwise DateTime.MinValue.
                    if (postponedFrom != "" && DateTime.TryParseExact(postponedFrom, "yyyy-MM-dd HH-mm-ss", new CultureInfo("en-US"), DateTimeStyles.None, out currdate))
                    {
                        return currdate;
                    }
                    else if (postponedFrom != "" && DateTime.TryParse(postponedFrom, out currdate))
                    {
                        // Like SnapshotTime, a fallback parse rewrites postponedFrom into the
                        // exact format.
                        postponedFrom = currdate.ToString("yyyy-MM-dd HH-mm-ss");
                        return currdate;
                    }
                    else
                    {
                        return DateTime.MinValue;
                    }
                }
                catch
                {
                    return DateTime.MinValue;
                }
            }
            set
            {
                try
                {
                    postponedFrom = value.ToString("yyyy-MM-dd HH-mm-ss");
                }
                catch
                {
                    postponedFrom = "";
                }
            }
        }

        [XmlElement("ModuleName")]
        public string ModuleName
        {
            // ModuleName is serialized through this property, while the field is ignored. The
            // field starts as "" but can become null if null is assigned here.
            get { return moduleName; }
            set { moduleName = value; }
        }

        [XmlElement("ECHash")]
        public string ECHash
        {
            get { return ecHash; }
            set { ecHash = value; }
        }

        [XmlIgnore]
        public bool CanRemoveFromQueue => !SendToEmailNotification && !SendToDailyEmailReport;

        [XmlIgnore]
        public Int32 TempToken { get; set; }

        #region Constructors

        public OperationNotification()
        {
            // Setting through the property stores MinValue as text in the fixed format, which
            // parses back exactly to MinValue.
            SnapshotTime = DateTime.MinValue;
            // A zero-tick span, serialized by XmlDuration as "00:00:00".
            SnapshotDuration = new TimeSpan(0);
            VSSResult = default(SnapshotResult);
            SnapshotResult = default(BaseResult);
            ErrNo = 0x00;
            FileCount = 0x00;
            ChangeInLatest = 0x00;
            ChangeInLatestCompressed = 0x00;
            SizeOfLatest = 0x00;
            SizeOfHistory = 0x00;
            GenericCounter = 0x00;
            FirstBackup = false;
            TreeViewChanged = false;
            Deleted = false;
            Maintained = false;
            HistorySizeMaintained = false;
            ManualSizeMaintained = false;
            ChangeInHistory = 0x00;
            TotalChanges = 0x00;
            TotalTreeViewOperations = 0x00;
            TotalErrors = 0x00;
            Label = "";
            ManualBackup = false;
            // Goes through the property too, so postponedFrom holds formatted MinValue text rather
            // than null or "".
            PostponedFrom = DateTime.MinValue;
            ModuleName = "";
            ECHash = "";
            IsHostDisconnection = false;
            IsRetention = false;
            JobOperationType = JobOperationType.Backup;
        }
        /// <summary>
        /// Restores the object from serialization data.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="ctxt"></param>
        public OperationNotification(SerializationInfo info, StreamingContext ctxt)
        {
            // The key names must match the ones written in GetObjectData. GetValue throws if a key
            // is absent, so data written without one of these keys cannot be restored by this
            // constructor.
            snapshotTime = (string)info.GetValue("snapshotTime", typeof(string));
            // Assigning through XmlDuration parses the stored text back into SnapshotDuration and
            // throws if it is malformed.
            XmlDuration = (string)info.GetValue("XmlDuration", typeof(string));
            VSSResult = (SnapshotResult)info.GetValue("VSSResult", typeof(SnapshotResult));
            SnapshotResult = (BaseResult)info.GetValue("SnapshotResult", typeof(BaseResult));
            ErrNo = (Int32)info.GetValue("ErrNo", typeof(Int32));
            ChangeInLatest = (Int64)info.GetValue("ChangeInLatest", typeof(Int64));
            ChangeInLatestCompressed = (Int64)info.GetValue("ChangeInLatestCompressed", typeof(Int64));
            SizeOfLatest = (Int64)info.GetValue("SizeOfLatest", typeof(Int64));
            ChangeInHistory = (Int64)info.GetValue("ChangeInHistory", typeof(Int64));
            SizeOfHistory = (Int64)info.GetValue("SizeOfHistory", typeof(Int64));
            GenericCounter = (Int32)info.GetValue("GenericCounter", typeof(Int32));
            FileCount = (Int64)info.GetValue("FileCount", typeof(Int64));
            TotalChanges = (Int32)info.GetValue("TotalChanges", typeof(Int32));
            TotalTreeViewOperations = (Int32)info.GetValue("TotalTreeViewOperations", typeof(Int32));
            TotalErrors = (Int32)info.GetValue("TotalErrors", typeof(Int32));
            Deleted = (Boolean)info.GetValue("Deleted", typeof(Boolean));
            Maintained = (Boolean)info.GetValue("Maintained", typeof(Boolean));
            ManualSizeMaintained = (Boolean)info.GetValue("ManualSizeMaintained", typeof(Boolean));
            HistorySizeMaintained = (Boolean)info.GetValue("HistorySizeMaintained", typeof(Boolean));
            FirstBackup = (Boolean)info.GetValue("FirstBackup", typeof(Boolean));
            TreeViewChanged = (Boolean)info.GetValue("TreeViewChanged", typeof(Boolean));
            ManualBackup = (Boolean)info.GetValue("ManualBackup", typeof(Boolean));
            // This reads the key "postponedFrom", the key GetObjectData writes postponedFrom
            // under.
            postponedFrom = (string)info.GetValue("postponedFrom", typeof(string));
            Label = (string)info.GetValue("Label", typeof(string));
            // The ModuleName and ECHash setters write straight to the backing fields, so a stored
            // null replaces the empty-string defaults.
            ModuleName = (string)info.GetValue("ModuleName", typeof(string));
            ECHash = (string)info.GetValue("ECHash", typeof(string));
            JobId = (string)info.GetValue("JobId", typeof(string));
            HostName = (string)info.GetValue("HostName", typeof(string));
            IsHostDisconnection = (bool)info.GetValue("IsHostDisconnection", typeof(bool));
            IsRetention = (bool)info.GetValue("IsRetention", typeof(bool));
        }
        #endregion
        #region Serialization
        /// <summary>
        /// Method to Serialize the object
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {

            // Date and duration values are stored in their string forms, so the reader gets the
            // same text without running any parse or format step.
            info.AddValue("snapshotTime", snapshotTime, typeof(string));
            info.AddValue("XmlDuration", XmlDuration, typeof(string));
            // The result objects are added with their runtime type, so the reader's cast to
            // SnapshotResult and BaseResult must match what was stored.
            info.AddValue("VSSResult", VSSResult);
            info.AddValue("SnapshotResult", SnapshotResult);
            info.AddValue("ErrNo", ErrNo);
            info.AddValue("ChangeInLatest", ChangeInLatest);
            info.AddValue("ChangeInLatestCompressed", ChangeInLatestCompressed);
            info.AddValue("SizeOfLatest", SizeOfLatest);
            info.AddValue("ChangeInHistory", ChangeInHistory);
            info.AddValue("SizeOfHistory", SizeOfHistory);
            info.AddValue("GenericCounter", GenericCounter);
            info.AddValue("FileCount", FileCount);
            info.AddValue("TotalChanges", TotalChanges);
            info.AddValue("TotalTreeViewOperations", TotalTreeViewOperations);
            info.AddValue("TotalErrors", TotalErrors);
            info.AddValue("Deleted", Deleted);
            info.AddValue("Maintained", Maintained);
            info.AddValue("ManualSizeMaintained", ManualSizeMaintained);
            info.AddValue("HistorySizeMaintained", HistorySizeMaintained);
            info.AddValue("FirstBackup", FirstBackup);
            info.AddValue("TreeViewChanged", TreeViewChanged);
            info.AddValue("ManualBackup", ManualBackup);
            info.AddValue("postponedFrom", postponedFrom, typeof(string));
            info.AddValue("Label", Label, typeof(string));
            info.AddValue("ModuleName", ModuleName, typeof(string));
            info.AddValue("ECHash", ECHash, typeof(string));
            info.AddValue("JobId", JobId, typeof(string));
            info.AddValue("HostName", HostName, typeof(string));
            info.AddValue("IsHostDisconnection", IsHostDisconnection);
            info.AddValue("IsRetention", IsRetention);
        }

        #endregion
        #region IComparable Members

        /// <summary>
        /// Compares notifications by snapshot time.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public Int32 CompareTo(OperationNotification other)
        {
            // Both sides go through the parsing getter, so a comparison can rewrite either
            // object's snapshotTime string. A null other throws. Any notification whose time
            // cannot be parsed sorts as DateTime.MinValue, ahead of every parsed time.
            if (SnapshotTime > other.SnapshotTime)
            {
                return 1;
            }
            else if (SnapshotTime < other.SnapshotTime)
            {
                return -1;
            }

            // Equal parsed times give 0, and so do two unparsable ones, because both read as
            // MinValue.
            return 0;
        }
        #endregion
    }
}
