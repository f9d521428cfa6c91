/*
 * Renders notification HTML through HTMLTemplateProvider's static builders from a row template
 * written into a temporary notification folder. NotificationFolderWithTemplate writes the template
 * and clears the provider's template cache before each build. The tests check placeholder
 * substitution, the colour and icon chosen for success and for a crash-consistent result, that a
 * missing template file gets written out, and the daily report's VM and expired-subscription
 * lines. xUnit does not run tests of one collection in parallel, and the collection attribute puts
 * this class in the Row template collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Notifications;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Xunit;

namespace Providers.Tests
{
    /// <summary>
    /// Notification e-mail rows are rendered from the row template under the notification
    /// folder (TemplatesV4/RowTemplate.html), which the user may edit.
    /// </summary>
    [Collection("Row template")]
    public class NotificationTemplateTests
    {
        private static string NotificationFolderWithTemplate(string template)
        {
            // A new GUID-named folder per call, so each test's template file is its own.
            string folder = Path.Combine(Path.GetTempPath(), "notify-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(folder, "TemplatesV4"));
            File.WriteAllText(Path.Combine(folder, "TemplatesV4", "RowTemplate.html"), template);
            // The cache is cleared after the file is written, so the next build reads this
            // folder's template.
            HTMLTemplateProvider.ClearTemplateCache();
            return folder;
        }

        /// <summary>
        /// A successful first snapshot at 09:30 today for module web01 on host hv01. Only the VSS
        /// result differs between tests.
        /// </summary>
        private static OperationNotification Backup(SnapshotResult vssResult)
        {
            return new OperationNotification
            {
                SnapshotTime = DateTime.Today.AddHours(9.5),
                SnapshotResult = BaseResult.Success,
                VSSResult = vssResult,
                moduleName = "web01",
                HostName = "hv01",
                JobId = "job-1",
                FirstBackup = true
            };
        }

        [Fact]
        public void ABackupRowIsRenderedFromTheEditedTemplate()
        {
            string folder = NotificationFolderWithTemplate("<tr><td>[%MODULENAME%] on [%HOSTNAME%]</td><td style=\"color:[%BACKUPSTATUSCOLOUR%]\"><img src=\"[%STATUSICONSRC%]\">[%BACKUPSTATUS%]</td><td>[%TIMESTAMP%]</td></tr>");

            // The last argument is the notification folder. The out text receives the plain-text
            // form of the row.
            string html = HTMLTemplateProvider.BuildRowTemplate(new BlankLogProvider(), null, Backup(SnapshotResult.Success), "VM Backup", out string text, folder);

            Assert.Contains("<td>web01 on hv01</td>", html);
            // A successful result must render in #008000, with the success icon referenced as the
            // inline cid:iconSuccess image.
            Assert.Contains("color:#008000", html);
            Assert.Contains("cid:iconSuccess", html);
            // No [% placeholder may survive substitution.
            Assert.DoesNotContain("[%", html);
            // Because the snapshot time is today, the text must start with the localised word for
            // today followed by a space.
            Assert.StartsWith(Lannoto.Resources.Strings.NotificationResources.str_Today + " ", text);
        }

        [Fact]
        public void ACrashConsistentBackupIsRenderedAsAWarning()
        {
            string folder = NotificationFolderWithTemplate("[%STATUSICONSRC%]|[%BACKUPSTATUSCOLOUR%]|[%BACKUPSTATUS%]");

            string html = HTMLTemplateProvider.BuildRowTemplate(new BlankLogProvider(), null, Backup(SnapshotResult.CrashConsistent), "VM Backup", out _, folder);

            // In this template's order the output begins with the warning icon and #FFA500,
            // followed by the crash-consistent status text.
            Assert.StartsWith("cid:iconWarning|#FFA500|", html);
            Assert.Contains(Lannoto.Resources.Strings.NotificationResources.str_Crash_consistent_backup, html);
        }

        [Fact]
        public void WithoutATemplateFileTheDefaultIsWrittenForTheUserToEdit()
        {
            // Creates the folder but no TemplatesV4 subfolder or template, so the builder has no
            // file to read.
            string folder = Path.Combine(Path.GetTempPath(), "notify-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            HTMLTemplateProvider.ClearTemplateCache();

            string html = HTMLTemplateProvider.BuildRowTemplate(new BlankLogProvider(), null, Backup(SnapshotResult.Success), "VM Backup", out _, folder);

            Assert.Contains("cid:iconSuccess", html);
            // The builder writes the default row template into TemplatesV4 and still renders the
            // success icon from it.
            Assert.True(File.Exists(Path.Combine(folder, "TemplatesV4", "RowTemplate.html")));
        }

        [Fact]
        public void TheDailyReportListsEachVirtualMachineAndAnExpiredSubscription()
        {
            // A template made only of [%MESSAGE%] lets the assertions search the report's row
            // text.
            string folder = NotificationFolderWithTemplate("<tr>[%MESSAGE%]</tr>");
            var vms = new List<VirtualMachineSummaryDaily>
            {
                new VirtualMachineSummaryDaily { HostLabel = "hv01", VirtualMachineName = "web01", LastAttemptedBackupTime = DateTime.Now, LastBackupResult = BaseResult.Success }
            };
            // DaysToExpiry of 0 must be reported as Subscription expired, with a renewal link.
            var expiring = new List<LicenseWithExpiryIssues>
            {
                new LicenseWithExpiryIssues { LicenseDetails = new Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails { Edition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.Standard }, RenewalUrl = "https://renew.example/1", DaysToExpiry = 0 }
            };

            // Among the arguments: no hosts, no backup or restore notifications, a window starting
            // one day ago, and the server name srv1.
            string html = HTMLTemplateProvider.BuildDailyReportTemplate(new BlankLogProvider(), null, new List<Lannoto.Vmb.SharedContracts.Data.Config.HostBase>(), vms,
                new List<OperationNotification>(), new List<RestoreNotification>(), "VM Backup", out string text, folder, DateTime.Now.AddDays(-1), false, 0,
                new List<Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails>(), expiring, null, "srv1");

            Assert.Contains("web01", html);
            Assert.Contains("Subscription expired", html);
            Assert.Contains("<a href=\"https://renew.example/1\">", html);
            // The plain-text output carries the renewal URL as text, where the HTML has a link.
            Assert.Contains("Renew now at https://renew.example/1", text);
        }
    }
}
