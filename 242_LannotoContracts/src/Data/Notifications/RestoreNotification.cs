/*
 * Holds the outcome of one restore as an XML document rooted at RestoreResults, following the same
 * storage pattern as the operation notification. Snapshot and restore times live in hyphenated
 * strings behind DateTime properties. The TimeSpan duration travels as text through XmlDuration,
 * and several ignored fields are exposed to XML through wrapper properties. CompareTo orders
 * restores by RestoreTime, and CanRemoveFromQueue reports whether any email flag still needs the
 * notification.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.Data.Notifications
{
    /// <summary>
    /// Restore Notification
    /// </summary>
    [Serializable]
    [XmlRoot("RestoreResults")]
    public class RestoreNotification : IComparable<RestoreNotification>
    {
        [XmlElement("SnapshotTime")]
        public string snapshotTime;     // DateTime.ToString("yyyy-MM-dd HH-mm-ss")

        [XmlElement("RestoreTime")]
        public string restoreTime;      // DateTime.ToString("yyyy-MM-dd HH-mm-ss")

        [XmlIgnore]
        public TimeSpan RestoreDuration;

        /// <summary>
        /// Exception is the starting result, so a notification whose result is never set, or whose
        /// XML lacks the element, reports Exception.
        /// </summary>
        [XmlElement("RestoreResult")]
        public RestoreResult RestoreResult = RestoreResult.Exception;

        [XmlElement("ErrNo")]
        public Int32 ErrNo = 0x00;

        [XmlIgnore]
        public string moduleName = "";

        [XmlIgnore]
        public string moduleFriendlyName = "";

        /// <summary>
        /// overwrite and firedrill are ignored here and serialized through OverWrite and FireDrill,
        /// whose element names differ in case from the fields.
        /// </summary>
        [XmlIgnore]
        public bool overwrite;

        [XmlIgnore]
        public bool firedrill;

        [XmlElement("JobId")]
        public string JobId;

        [XmlElement("HostName")]
        public string HostName;

        [XmlElement("HasWarnings")]
        public bool HasWarnings { get; set; }

        [XmlIgnore]
        public DateTime SnapshotTime
        {
            get
            {
                try
                {
                    DateTime currdate;
                    // The exact hyphenated parse runs first. A null or empty string falls to
                    // MinValue, and other culture-parseable text is rewritten in canonical form by
                    // the branch below.
                    if (snapshotTime != "" && DateTime.TryParseExact(snapshotTime, "yyyy-MM-dd HH-mm-ss", new CultureInfo("en-US"), DateTimeStyles.None, out currdate))
                    {
                        return currdate;
                    }
                    else if (snapshotTime != "" && DateTime.TryParse(snapshotTime, out currdate))
                    {
                        snapshotTime = currdate.ToString("yyyy-MM-dd HH-mm-ss");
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
                    snapshotTime = value.ToString("yyyy-MM-dd HH-mm-ss");
                }
                catch
                {
                    snapshotTime = "";
                }
            }
        }

        [XmlIgnore]
        public DateTime RestoreTime
        {
            get
            {
                try
                {
                    DateTime currdate;
                    // Applies the same rules as SnapshotTime to restoreTime; this value drives
                    // CompareTo.
                    if (restoreTime != "" && DateTime.TryParseExact(restoreTime, "yyyy-MM-dd HH-mm-ss", new CultureInfo("en-US"), DateTimeStyles.None, out currdate))
                    {
                        return currdate;
                    }
                    else if (restoreTime != "" && DateTime.TryParse(restoreTime, out currdate))
                    {
                        restoreTime = currdate.ToString("yyyy-MM-dd HH-mm-ss");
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
                    restoreTime = value.ToString("yyyy-MM-dd HH-mm-ss");
                }
                catch
                {
                    restoreTime = "";
                }
            }
        }

        [XmlElement("RestoreDuration")]
        public string XmlDuration
        {
            get { return RestoreDuration.ToString(); }
            // TimeSpan.Parse throws on null or malformed text, so a bad RestoreDuration element
            // fails deserialization.
            set { RestoreDuration = TimeSpan.Parse(value); }
        }

        [XmlElement("ModuleName")]
        public string ModuleName
        {
            get { return moduleName; }
            set { moduleName = value; }
        }

        [XmlElement("ModuleFriendlyName")]
        public string ModuleFriendlyName
        {
            get { return moduleFriendlyName; }
            set { moduleFriendlyName = value; }
        }

        [XmlElement("OverWrite")]
        public bool OverWrite
        {
            get { return overwrite; }
            set { overwrite = value; }
        }

        [XmlElement("FireDrill")]
        public bool FireDrill
        {
            get { return firedrill; }
            set { firedrill = value; }
        }

        /// <summary>
        /// DailyEmail maps to SendToDailyEmailReport, and DailyDigest maps to
        /// SendToEmailNotification.
        /// </summary>
        [XmlElement("DailyEmail")]
        public bool SendToDailyEmailReport;

        [XmlElement("DailyDigest")]
        public bool SendToEmailNotification;

        /// <summary>
        /// Without XmlElement or XmlIgnore, XmlSerializer still writes these public properties,
        /// using their own names as element names.
        /// </summary>
        public bool InstantBoot { get; set; }

        public bool VerifiedOnly { get; set; }

        [XmlIgnore]
        public bool CanRemoveFromQueue => !SendToEmailNotification && !SendToDailyEmailReport;

        #region Constructors

        public RestoreNotification()
        {
            // XmlSerializer runs this constructor before reading elements, so absent elements keep
            // these defaults. VerifiedOnly starts true, HostName stays null and JobId becomes
            // empty.
            SnapshotTime = DateTime.MinValue;
            RestoreTime = DateTime.MinValue;
            RestoreDuration = new TimeSpan(0);
            RestoreResult = RestoreResult.Exception;
            ErrNo = 0x00;
            ModuleName = "";
            ModuleFriendlyName = "";
            FireDrill = false;
            JobId = "";
            VerifiedOnly = true; //By default always Verified. 
            InstantBoot = false;
        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// Ignored by XML, so it is carried only by the in-memory instance.
        /// </summary>
        [XmlIgnore]
        public Int32 TempToken { get; set; }

        /// <summary>
        /// Compares notifications by restore time.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public Int32 CompareTo(RestoreNotification other)
        {
            // Orders by restore time, not snapshot time. other must be non-null, and unparseable
            // times compare as MinValue.
            if (RestoreTime > other.RestoreTime)
            {
                return 1;
            }
            else if (RestoreTime < other.RestoreTime)
            {
                return -1;
            }

            return 0;
        }
        #endregion
    }
}
