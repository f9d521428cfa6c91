/*
 * Data-contract transfer types that carry display state between the UI service and its callers:
 * window layout, connection settings, licensing, chart series, Exchange browsing, job errors and
 * DataTables paging. Most are plain property bags whose [DataMember] properties are exchanged as
 * set. Several constructors put defaults in place so that a newly built instance already has
 * usable values and empty rather than null lists. HostIssuePair is not a data contract. It keeps a
 * private list of issue types for one Host, which is changed through FlagIssue and read through
 * four predicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.UI.Service.Interface.Dto {
    /// <summary>
    /// Size and state of the console window, with width and height held as text rather than
    /// numbers.
    /// </summary>
    [DataContract]
    public class WindowBrief {
        /// <summary>
        /// These defaults apply to instances built in code. With DataContractSerializer,
        /// constructors do not run on deserialization, so a member missing from the payload comes
        /// back as false or null, not as these values.
        /// </summary>
        public WindowBrief() {
            cmc = false; // Keeping property name, although now concerns multiple consoles
            width = "1280";
            height = "700";
            maximised = true;
        }

        [DataMember]
        public bool cmc { get; set; }

        [DataMember]
        public string width { get; set; }

        [DataMember]
        public string height { get; set; }

        [DataMember]
        public bool maximised { get; set; }
    }

    /// <summary>
    /// Start-up details the client needs before it connects: log location, branding, language,
    /// machine name, connection settings and live chat information.
    /// </summary>
    [DataContract]
    public class ProductPrereqBrief {
        /// <summary>
        /// Language starts as "en", and ProductBrandManager and Connection are created here.
        /// Connection therefore starts with the ConnectionBrief defaults. LiveChatInfo is not
        /// created and stays null until it is assigned.
        /// </summary>
        public ProductPrereqBrief() {
            Language = "en";
            ProductBrandManager = new ProductBrandManagerBrief();
            Connection = new ConnectionBrief();
        }

        [DataMember]
        public string PathToLogs { get; set; }

        [DataMember]
        public ProductBrandManagerBrief ProductBrandManager { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public string AgentMachineName { get; set; }

        [DataMember]
        public ConnectionBrief Connection { get; set; }

        [DataMember]
        public LiveChatBrief LiveChatInfo { get; set; }
    }

    /// <summary>
    /// Freed space as a raw byte count in a double, beside a ready-formatted text for display.
    /// </summary>
    [DataContract]
    public class FreedSpaceBrief {
        [DataMember]
        public double FreedSpaceBytes { get; set; }

        [DataMember]
        public string FreedSpaceText { get; set; }
    }

    /// <summary>
    /// Result of an install attempt on one host, identified by address. Error holds the structured
    /// error, and Details and Solution hold free text.
    /// </summary>
    [DataContract]
    public class InstallerOutcomeBrief {
        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string Details { get; set; }

        [DataMember]
        public string Solution { get; set; }

        [DataMember]
        public ErrorNotificationBrief Error { get; set; }
    }

    [DataContract]
    public class LicenseOverviewDetailBrief {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        /// <summary>
        /// Severity is an int here and in LicenseOverviewBrief.SummarySeverity, so callers must
        /// agree on the value range.
        /// </summary>
        [DataMember]
        public int LicenseSeverity { get; set; }

        [DataMember]
        public LicenseDetailsBrief LicenseDetails { get; set; }

        [DataMember]
        public string LicenseOverview { get; set; }
    }

    [DataContract]
    public class LicenseOverviewBrief {
        /// <summary>
        /// The details list starts empty, so callers can add to it without checking for null.
        /// </summary>
        public LicenseOverviewBrief() {
            LicenseOverviewDetails = new List<LicenseOverviewDetailBrief>();
        }

        [DataMember]
        public bool Show { get; set; }

        [DataMember]
        public int SummarySeverity { get; set; }

        [DataMember]
        public string LicenseOverview { get; set; }

        [DataMember]
        public List<LicenseOverviewDetailBrief> LicenseOverviewDetails { get; set; }
    }

    /// <summary>
    /// Cut-down instance record that implements ICmcInstance, carrying only a label, a version and
    /// connection details.
    /// </summary>
    [DataContract]
    public class MinifiedCmcInstanceBrief : ICmcInstance {
        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public CmcConnectionBrief ConnectionDetails { get; set; }
    }

    /// <summary>
    /// One point that holds both a line value and a serial value, each as a raw value plus readable
    /// axis texts. Subs nests further points of the same type.
    /// </summary>
    [DataContract]
    public class SerialAndLineChartBrief {
        [DataMember]
        public string SeriesId { get; set; }

        [DataMember]
        public string LineXAxisValue { get; set; }

        [DataMember]
        public double LineYAxisValue { get; set; }

        [DataMember]
        public string LineReadableXAxis { get; set; }

        [DataMember]
        public string LineReadableYAxis { get; set; }

        [DataMember]
        public string SerialXAxisValue { get; set; }

        [DataMember]
        public double SerialYAxisValue { get; set; }

        [DataMember]
        public string SerialReadableXAxis { get; set; }

        [DataMember]
        public string SerialReadableYAxis { get; set; }

        /// <summary>
        /// Subs is not created by any constructor, so it is null unless it is set.
        /// </summary>
        [DataMember]
        public List<SerialAndLineChartBrief> Subs { get; set; }
    }

    /// <summary>
    /// Chart point with an x value as a string and a y value as a double, each with its readable
    /// text. Subs allows a tree of points and is null unless set.
    /// </summary>
    [DataContract]
    public class SerialChartBrief {
        [DataMember]
        public string SeriesId { get; set; }

        [DataMember]
        public string XAxisValue { get; set; }

        [DataMember]
        public double YAxisValue { get; set; }

        [DataMember]
        public string ReadableXAxis { get; set; }

        [DataMember]
        public string ReadableYAxis { get; set; }

        [DataMember]
        public List<SerialChartBrief> Subs { get; set; }
    }

    /// <summary>
    /// Pie slice with a whole-number Value and a formatted ReadableValue. Subs nests child slices
    /// and is null unless set.
    /// </summary>
    [DataContract]
    public class PieChartSliceBrief {
        [DataMember]
        public string SliceId { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public long Value { get; set; }

        [DataMember]
        public string ReadableValue { get; set; }

        [DataMember]
        public List<PieChartSliceBrief> Subs { get; set; }
    }

    [DataContract]
    public class UpcomingEventBrief {
        /// <summary>
        /// The list of virtual machine names starts empty. The start time is carried three ways: as
        /// a DateTime, as a formatted string and as a humanized string.
        /// </summary>
        public UpcomingEventBrief() {
            VirtualMachineNames = new List<string>();
        }

        [DataMember]
        public DateTime EventStart { get; set; }

        [DataMember]
        public string EventStartString { get; set; }

        [DataMember]
        public string EventStartHumanize { get; set; }

        [DataMember]
        public string EventOperation { get; set; }

        [DataMember]
        public string EventSummary { get; set; }

        [DataMember]
        public bool Highlighted { get; set; }

        [DataMember]
        public List<string> VirtualMachineNames { get; set; }
    }

    [DataContract]
    public class ExchangeLongPollResult {
        /// <summary>
        /// The timestamp is built from local time (DateTime.Now) when the object is created, not
        /// when it is sent. Both the date and the time are formatted with the current culture's
        /// short-date and long-time patterns, joined by " at ".
        /// </summary>
        public ExchangeLongPollResult() {
            Timestamp = DateTime.Now.ToShortDateString() + " at " + DateTime.Now.ToLongTimeString();
        }

        [DataMember]
        public string Timestamp { get; set; }

        [DataMember]
        public ExchangeMailboxResult ExchangeMailboxResult { get; set; }

        [DataMember]
        public ExchangeEmailResult ExchangeEmailResult { get; set; }
    }

    [DataContract]
    public class ExchangeEmailResult {
        [DataMember]
        public List<ExchangeEmailPreviewBrief> Emails { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    [DataContract]
    public class ExchangeMailboxResult {
        [DataMember]
        public List<ExchangeTreeNodeBrief> TreeNodes { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    [DataContract]
    public class ExchangeMailboxBrief {
        [DataMember]
        public long VerificationToken { get; set; }

        [DataMember]
        public int LoadedMailCount { get; set; }

        [DataMember]
        public List<ExchangeTreeNodeBrief> Items { get; set; }
    }

    /// <summary>
    /// Paging state for a list of Exchange emails. LastPage is nullable, so it can be left unknown.
    /// StartItemNumber and EndItemNumber give the span of items shown.
    /// </summary>
    [DataContract]
    public class ExchangePagerResult {
        [DataMember]
        public int? LastPage { get; set; }

        [DataMember]
        public int StartItemNumber { get; set; }

        [DataMember]
        public int EndItemNumber { get; set; }

        [DataMember]
        public PagerStatus PagerStatus { get; set; }

        /// <summary>
        /// Emails is typed as IEnumerable, so whatever sequence is assigned is stored as is and
        /// only enumerated when it is read or serialized.
        /// </summary>
        [DataMember]
        public IEnumerable<ExchangeEmailPreviewBrief> Emails { get; set; }
    }

    /// <summary>
    /// Pairs a Host with the issue types flagged against it. It has no data-contract attributes.
    /// </summary>
    public class HostIssuePair {
        /// <summary>
        /// A supplied list is kept by reference, not copied, so later FlagIssue calls also change
        /// the caller's list. A null list is replaced with a new empty one.
        /// </summary>
        public HostIssuePair(Host host, List<HostIssueType> issues = null) {
            Host = host;
            Issues = issues ?? new List<HostIssueType>();
        }

        public Host Host { get; set; }

        /// <summary>
        /// Private, so this list is changed only through FlagIssue and read only through the
        /// predicates below.
        /// </summary>
        List<HostIssueType> Issues { get; set; }

        /// <summary>
        /// Adds or removes one issue type depending on hostIssueFlag. Adding a type that is already
        /// present, or removing one that is absent, returns without change, which keeps each type
        /// in the list at most once. Any exception is caught. It is traced under this method's name
        /// only when a logProvider is given, and is silently dropped otherwise.
        /// </summary>
        public void FlagIssue(HostIssueType hostIssueType, HostIssueFlag hostIssueFlag, ILogProvider logProvider = null) {
            try {
                // Any flag other than AddIssue is handled as a removal by the else branch.
                if (hostIssueFlag.Equals(HostIssueFlag.AddIssue)) {
                    if (Issues.Any(x => x.Equals(hostIssueType))) {
                        return;
                    }

                    Issues.Add(hostIssueType);
                } else {
                    if (!Issues.Any(x => x.Equals(hostIssueType))) {
                        return;
                    }

                    // SingleOrDefault throws if the type appears more than once. FlagIssue never
                    // adds a duplicate, but a list passed to the constructor could hold one, and
                    // the catch below would then absorb the exception.
                    var issue = Issues.SingleOrDefault(x => x.Equals(hostIssueType));
                    Issues.Remove(issue);
                }
            } catch (Exception toLog) {
                if (logProvider != null) {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, toLog);
                }
            }
        }

        /// <summary>
        /// True when at least one issue of any type is flagged. The three methods below each test
        /// for one specific type.
        /// </summary>
        public bool HasIssues() => Issues.Any();

        public bool IncompatibleVersion() => Issues.Any(x => x.Equals(HostIssueType.IncompatibleVersion));

        public bool SwitchedOff() => Issues.Any(x => x.Equals(HostIssueType.SwitchedOff));

        public bool LicenseIssues() => Issues.Any(x => x.Equals(HostIssueType.LicenseIssue));
    }

    /// <summary>
    /// License state for display. Dates are held as preformatted strings, and Edition is an int
    /// beside its EditionName. The Allow flags and counts describe which features the license
    /// permits.
    /// </summary>
    [DataContract]
    public class LicenseDetailsBrief {
        [DataMember]
        public bool Verified { get; set; }

        [DataMember]
        public string VerificationFailedReason { get; set; }

        [DataMember]
        public int Edition { get; set; }

        [DataMember]
        public string EditionName { get; set; }

        [DataMember]
        public string TrialStartDate { get; set; }

        [DataMember]
        public int TrialDaysLeft { get; set; }

        [DataMember]
        public string SignedLicenseKey { get; set; }

        [DataMember]
        public int AllowedHyperVGuests { get; set; }

        [DataMember]
        public int AllowedBackInTimeRestore { get; set; }

        [DataMember]
        public bool AllowRestoreAs { get; set; }

        [DataMember]
        public bool AllowRestoreImport { get; set; }

        [DataMember]
        public bool AllowFileLevelRestore { get; set; }

        [DataMember]
        public bool AllowClusterSupport { get; set; }

        [DataMember]
        public bool AllowEncryption { get; set; }

        [DataMember]
        public bool AllowExchangeRestore { get; set; }

        [DataMember]
        public bool AllowOffsiteCopies { get; set; }

        [DataMember]
        public bool AllowCentralManagementConsole { get; set; }

        [DataMember]
        public bool Spla { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        [DataMember]
        public bool Disconnected { get; set; }

        [DataMember]
        public int DeactivationDays { get; set; }

        [DataMember]
        public string DeactivationDate { get; set; }
    }

    [DataContract]
    public class JobErrorNotificationBrief {
        /// <summary>
        /// The notification list starts empty, so a job error with no individual notifications is
        /// serialized as an empty list, not null.
        /// </summary>
        public JobErrorNotificationBrief() {
            ErrorNotifications = new List<ErrorNotificationBrief>();
        }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public int OperationType { get; set; }

        [DataMember]
        public string OperationLabel { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string SummaryLabel { get; set; }

        [DataMember]
        public bool TechnicalSupport { get; set; }

        [DataMember]
        public bool VssError { get; set; }

        [DataMember]
        public bool VssAgentError { get; set; }

        [DataMember]
        public bool HideDetails { get; set; }

        [DataMember]
        public string TextClass { get; set; }

        [DataMember]
        public List<ErrorNotificationBrief> ErrorNotifications { get; set; }
    }

    [DataContract]
    public class CheckForUpdatesBrief {
        [DataMember]
        public UpdateGlobalsBrief UpdateGlobals { get; set; }

        [DataMember]
        public string CurrentVersion { get; set; }

        [DataMember]
        public string VersionCandidate { get; set; }

        [DataMember]
        public bool RequiresUpdate { get; set; }

        [DataMember]
        public string DownloadLink { get; set; }
    }

    [DataContract]
    public class ConnectionBrief {
        /// <summary>
        /// Defaults describe a local connection: server "LOCALHOST", port 35107, integrated Windows
        /// security on, and settings neither remembered nor used for automatic login. Domain,
        /// Username, Password and SessionToken stay null until set.
        /// </summary>
        public ConnectionBrief() {
            Type = 0;
            UseIntegratedWindowsSecurity = true;
            RememberSettings = false;
            LoginAutomatically = false;
            ServerAddress = "LOCALHOST";
            ServerPort = 35107;
        }

        [DataMember]
        public int Type { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public int ServerPort { get; set; }

        [DataMember]
        public bool UseIntegratedWindowsSecurity { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool RememberSettings { get; set; }

        [DataMember]
        public bool LoginAutomatically { get; set; }

        [DataMember]
        public string ProductVersion { get; set; }

        [DataMember]
        public string SessionToken { get; set; }
    }

    /// <summary>
    /// Arguments for creating a folder named FolderName under ParentPath on the given host. It has
    /// no data-contract attributes.
    /// </summary>
    public class CreateNewDirectoryParameters {
        public string ParentPath { get; set; }

        public string FolderName { get; set; }

        public HostBrief Host { get; set; }
    }

    [DataContract]
    public class DashboardShortcutBrief {
        [DataMember]
        public int Step { get; set; }

        [DataMember]
        public string StepText { get; set; }

        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string Caption { get; set; }
    }

    /// <summary>
    /// Reply shape for DataTables server-side processing. The property names follow the names that
    /// plugin reads, so renaming them would break the table.
    /// </summary>
    [DataContract]
    public class DataTableResponse {
        /// <summary>
        /// Starts as an empty page: zero records in both totals and no rows.
        /// </summary>
        public DataTableResponse() {
            iTotalDisplayRecords = 0;
            iTotalRecords = 0;
            sEcho = "1"; // assits datatables to ensure we haven't lost a step in paging/sorting or filtering
            aaData = new List<string[]>();
        }

        /// <summary>
        /// iTotalRecords counts all rows before filtering, and iTotalDisplayRecords counts the rows
        /// left after filtering. For example, 500 rows with a filter matching 20 gives 500 and 20,
        /// while aaData holds only the rows of the current page.
        /// </summary>
        [DataMember]
        public int iTotalRecords { get; set; }

        [DataMember]
        public int iTotalDisplayRecords { get; set; }

        [DataMember]
        public string sEcho { get; set; }

        /// <summary>
        /// Each string array is one table row, with one string per column in display order.
        /// </summary>
        [DataMember]
        public List<string[]> aaData { get; set; }
    }
}
