/*
 * One notification to display: its text, its severity, and whether the user may dismiss it.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public class NotificationDetailsBrief
    {
        public string NotificationText { get; set; }

        public NotificationSeverity Severity { get; set; }

        public bool AllowDismiss { get; set; }
    }
}
