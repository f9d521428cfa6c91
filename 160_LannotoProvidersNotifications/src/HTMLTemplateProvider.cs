/*
 * Builds the HTML bodies and matching plain-text bodies for notification emails from backup, copy
 * and restore results, host-connection problems and licence-expiry data. BuildTemplate produces a
 * per-event email and BuildDailyReportTemplate a summary. Both pass each result to one of the row
 * builders, which fill placeholders in a shared row template and return the plain-text line
 * through an out parameter. Row templates come from LoadRowTemplate, which keeps the first loaded
 * template in a static cache until ClearTemplateCache resets it.
 * MoveResourcesFromProgamFilesToProgramData copies the template and images next to the assembly
 * into the notification folder, so that LoadRowTemplate finds a file there.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers.License;
using Lannoto.Providers.Notifications.Templates;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Lannoto.Providers.Notifications
{
    /// <summary>
    /// Stateless except for the row-template cache, which is a single static field shared by every
    /// caller and every notificationPath.
    /// </summary>
    public static class HTMLTemplateProvider
    {
        /// <summary>
        /// Holds the row template text after LoadRowTemplate has read it from disk. An empty string
        /// means nothing is cached yet, so the next load goes back to the file.
        /// </summary>
        private static string cachedRowTemplate = "";

        /// <summary>
        /// Forces the next row build to reread RowTemplate.html, so edits to the file show up
        /// without a restart. Nothing here is locked, so a build running at the same moment may
        /// still use the old text.
        /// </summary>
        public static void ClearTemplateCache()
        {
            cachedRowTemplate = "";
        }

        /// <summary>
        /// Copies the row template and four images from a Templates folder beside the running
        /// assembly into notificationPath\TemplatesV4, creating the folders first. A file is copied
        /// only when the source exists and the target is missing, so files already in the target
        /// folder are never overwritten. Any exception is logged and the remaining copies are
        /// skipped.
        /// </summary>
        public static void MoveResourcesFromProgamFilesToProgramData(ILogProvider logger, string notificationPath)
        {
            try
            {
                string newPath = notificationPath;
                // The source folder is derived from the executing assembly's location, so it
                // follows wherever the assembly is loaded from.
                string oldPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Templates");

                // This is the same TemplatesV4 subfolder that LoadRowTemplate reads
                // RowTemplate.html from, so files copied here are picked up by row builds.
                string newPath2 = Path.Combine(notificationPath, "TemplatesV4");

                logger.Trace(typeof(HTMLTemplateProvider).ToString(), oldPath);
                // The variable names do not follow source and target: newPathFile and the
                // odd-numbered oldPathFileRow paths point into the assembly's Templates folder
                // (the sources), while newPathFile2 and the even-numbered paths point into
                // TemplatesV4 (the targets).
                string newPathFile = Path.Combine(oldPath, "RowTemplate.html");
                string newPathFile2 = Path.Combine(newPath2, "RowTemplate.html");

                string oldPathFileRow1 = Path.Combine(oldPath, @"Images\iconError.png");
                string oldPathFileRow2 = Path.Combine(newPath2, @"Images\iconError.png");

                string oldPathFileRow3 = Path.Combine(oldPath, @"Images\iconWarning.png");
                string oldPathFileRow4 = Path.Combine(newPath2, @"Images\iconWarning.png");

                string oldPathFileRow5 = Path.Combine(oldPath, @"Images\iconSuccess.png");
                string oldPathFileRow6 = Path.Combine(newPath2, @"Images\iconSuccess.png");

                string oldPathFileRow7 = Path.Combine(oldPath, @"Images\productlogo.png");
                string oldPathFileRow8 = Path.Combine(newPath2, @"Images\productlogo.png");

                // The folders are created outer to inner, notificationPath, then TemplatesV4, then
                // Images, before any copy runs, because File.Copy does not create missing
                // directories.
                if (!Directory.Exists(newPath))
                {
                    Directory.CreateDirectory(newPath);
                }

                if (!Directory.Exists(newPath2))
                {
                    Directory.CreateDirectory(newPath2);
                }

                if (!Directory.Exists(Path.Combine(newPath2, "Images")))
                {
                    Directory.CreateDirectory(Path.Combine(newPath2, "Images"));
                }

                // File.Copy without overwrite would throw if the target existed; the existence
                // check on the target avoids that and keeps any customized file in place.
                if (File.Exists(newPathFile) && !File.Exists(newPathFile2))
                {
                    File.Copy(newPathFile, newPathFile2);
                }

                if (File.Exists(oldPathFileRow1) && !File.Exists(oldPathFileRow2))
                {
                    File.Copy(oldPathFileRow1, oldPathFileRow2);
                }

                if (File.Exists(oldPathFileRow5) && !File.Exists(oldPathFileRow6))
                {
                    File.Copy(oldPathFileRow5, oldPathFileRow6);
                }

                if (File.Exists(oldPathFileRow3) && !File.Exists(oldPathFileRow4))
                {
                    File.Copy(oldPathFileRow3, oldPathFileRow4);
                }

                if (File.Exists(oldPathFileRow7) && !File.Exists(oldPathFileRow8))
                {
                    File.Copy(oldPathFileRow7, oldPathFileRow8);
                }
            }
            catch (Exception Ex)
            {
                // Only the exception message is logged, not the stack. A failure on one copy means
                // the images after it are not attempted.
                logger.Trace(typeof(HTMLTemplateProvider).ToString(), "Cannot Copy template resources from Program Files.  ERROR:" + Ex.Message);
            }
        }

        /// <summary>
        /// Builds the per-event email: header, an optional disconnected-host section, one row per
        /// backup or restore result, then footer. TextView gets the plain-text version of the host
        /// section and rows only, without header or footer. Results and RestoreResults must be
        /// non-null, because Cast is called on both before any row is built. Each row is wrapped in
        /// its own try/catch, so a row that throws is logged and left out while the others still
        /// render.
        /// </summary>
        public static string BuildTemplate(ILogProvider logger, IErrorRepositoryProvider errorProvider, List<HostBase> hostIssues, List<OperationNotification> Results, List<RestoreNotification> RestoreResults, string productName, out string TextView, string notificationPath, bool runningLimitedFunctionality, List<LicenseDetails> smaLicense, string updateUrl, string machineName)
        {
            // The out parameter must be assigned on every path; it is overwritten with the
            // collected text at the end.
            TextView = "";

            StringBuilder sb = new StringBuilder();
            // sb collects the HTML and sbText collects the plain text. They are filled in step so
            // that the text view lists the same sections in the same order as the HTML.
            StringBuilder sbText = new StringBuilder();

            // Header
            sb.AppendLine(new Templates.EmailHeader(true, runningLimitedFunctionality).TransformText());

            // Host status
            if (hostIssues != null && hostIssues.Any())
            {
                string hostsText;
                // The host section is added only when there is at least one host issue, and it
                // goes directly after the header so it appears above the event rows.
                sb.AppendLine(BuildDisconnetedHostTemplate(logger, errorProvider, hostIssues, productName, out hostsText, notificationPath));
                sbText.AppendLine(hostsText + System.Environment.NewLine);
            }

            // Event Log rows
            foreach (var result in Results.Cast<object>().Concat(RestoreResults.Cast<object>()).OrderBy(x => (x is RestoreNotification ? ((RestoreNotification)x).HostName : ((OperationNotification)x).HostName)).OrderByDescending(x => (x is RestoreNotification ? ((RestoreNotification)x).RestoreTime : ((OperationNotification)x).SnapshotTime)))
            {
                // The loop merges both lists into one sequence of objects. It sorts by host name
                // and then stably by time descending, so rows come out newest first, with equal
                // times kept in host-name order. A restore row is sorted by its RestoreTime and a
                // backup row by its SnapshotTime. Example: a restore on host B at 10:00 and a
                // backup on host A at 10:00 list A before B, and both list after anything at
                // 11:00.
                if (result is RestoreNotification)
                {
                    RestoreNotification notification = (RestoreNotification)result;
                    try
                    {
                        string rowText;
                        sb.AppendLine(BuildRowTemplate(logger, errorProvider, notification, productName, out rowText, notificationPath));
                        sbText.AppendLine(rowText + System.Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps a faulty row or a failed error-repository lookup
                        // from aborting the whole email.
                        logger.Trace(typeof(HTMLTemplateProvider).ToString(), ex);
                    }
                }
                else
                {
                    OperationNotification notification = (OperationNotification)result;
                    try
                    {
                        // The label has to match "WAN" exactly, with the same case, for the row to
                        // go to the WAN row builder; any other label, including null or empty,
                        // uses the ordinary backup row.
                        if (!string.IsNullOrEmpty(notification.Label) && notification.Label == "WAN")
                        {
                            string rowText;
                            sb.AppendLine(BuildWanRowTemplate(logger, errorProvider, notification, productName, out rowText, notificationPath));
                            sbText.AppendLine(rowText + System.Environment.NewLine);
                        }
                        else
                        {
                            string rowText;
                            sb.AppendLine(BuildRowTemplate(logger, errorProvider, notification, productName, out rowText, notificationPath));
                            sbText.AppendLine(rowText + System.Environment.NewLine);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Trace(typeof(HTMLTemplateProvider).ToString(), ex);
                    }
                }
            }

            // Footer
            sb.AppendLine(new Templates.EmailFooter(true, smaLicense, updateUrl, machineName).TransformText());

            // The text view is the concatenated row texts, with a blank line after each, because
            // every AppendLine receives text that already ends in a newline.
            TextView = sbText.ToString();

            return sb.ToString();
        }

        /// <summary>
        /// Builds the daily summary email. A licence-expiry block comes first, then a section
        /// containing the virtual-machine status template, which embeds the error rows and restore
        /// rows built here. The header and footer use false for the flag the per-event email sets
        /// to true. Host issues add only a has-issues flag to the status template; no host list is
        /// rendered here. The text view holds licence lines, error rows and restore rows, and has
        /// no header, footer or status summary.
        /// </summary>
        public static string BuildDailyReportTemplate(ILogProvider logger, IErrorRepositoryProvider errorProvider, List<HostBase> hostIssues, List<VirtualMachineSummaryDaily> virtualMachineSummary, List<OperationNotification> results, List<RestoreNotification> restoreResults, string productName, out string textView, string notificationPath, DateTime oldBackups, bool runningLimitedFunctionality, int numberOfVmsThatHaveImmutableIssues, List<LicenseDetails> smaLicense, List<LicenseWithExpiryIssues> expiringSubscriptionLicences, string updateUrl, string machineName)
        {
            textView = "";

            StringBuilder sb = new StringBuilder();
            StringBuilder sbText = new StringBuilder();

            // sb1 gathers the error and restore rows that are handed to
            // ConfiguredVirtualMachineStatus as embedded HTML. sb2 gathers the licence block that
            // is placed right after the header. Both are built before the header, because the
            // header has to be written to sb first.
            StringBuilder sb1 = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();

            if (expiringSubscriptionLicences.Any())
            {
                // Licences are ordered by DaysToExpiry ascending, so expired ones (zero or
                // negative) are listed before those still running, with the soonest expiry first.
                var orderedEnumerable = expiringSubscriptionLicences.OrderBy(x => x.DaysToExpiry);

                // The licence block is wrapped in one table row opened here and closed after the
                // loop, so it sits as a single row in the email's table layout.
                sb2.AppendLine("<tr><td><hr \\\\>");

                foreach (var item in orderedEnumerable)
                {
                    // A licence with zero days left counts as expired, not as about to expire. The
                    // edition number is cast to the shared LicenseKeyEdition enum to get its
                    // display text.
                    if (item.DaysToExpiry <= 0)
                    {
                        sb2.AppendLine("<div class=\"license-issue\">\r\n" +
                        "<img alt=\"\" src=\"cid:iconWarning\" style=\"vertical-align: top; padding-right: 2px; width: 16px; height: 16px; display: inline-block;\"> VM Backup " + ((Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition)item.LicenseDetails.Edition).ToHrf() +
                        " Subscription expired. \r\n" +
                        "<a href=\"" + item.RenewalUrl + "\"> Renew now</a>\r\n" +
                        "</div>\r\n");

                        sbText.AppendLine(System.Environment.NewLine + "VM Backup " + ((Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition)item.LicenseDetails.Edition).ToHrf() +
                        " Subscription expired. Renew now at " + item.RenewalUrl + System.Environment.NewLine);
                    }
                    else
                    {
                        // The expiry date uses the long date pattern "D" in the current culture.
                        // If ExpiryDate is null, the ?. operator yields null and the sentence
                        // simply has no date in it.
                        sb2.AppendLine("<div class=\"license-issue\">\r\n" +
                         "<img alt=\"\" src=\"cid:iconWarning\" style=\"vertical-align: top; padding-right: 2px; width: 16px; height: 16px; display: inline-block;\"> VM Backup " + ((Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition)item.LicenseDetails.Edition).ToHrf() +
                         " Subscription is about to expire on " + item.LicenseDetails.ExpiryDate?.ToString("D") + ". \r\n" +
                         "<a href=\"" + item.RenewalUrl + "\"> Renew now.</a>\r\n" +
                         "</div>\r\n");

                        sbText.AppendLine(System.Environment.NewLine + "VM Backup " + ((Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition)item.LicenseDetails.Edition).ToHrf() +
                        " Subscription is about to expire on " + item.LicenseDetails.ExpiryDate?.ToString("D") +
                        ". Renew now at " + item.RenewalUrl + System.Environment.NewLine);
                    }
                }
                // This closes the row opened before the loop. The block is emitted only when there
                // is at least one licence.
                sb2.AppendLine("<hr \\\\></td></tr>");
            }

            // The error heading is added only when there are results, so an empty list adds no
            // empty section to either view.
            if (results.Any())
            {
                sb1.AppendLine(@"<hr \><h3>Error Messages since the last Email Notification:</h3>");
                sbText.AppendLine(System.Environment.NewLine + "Error Messages since the last Email Notification:" + System.Environment.NewLine);
            }

            foreach (var result in results.OrderBy(x => x.HostName).ThenByDescending(x => x.SnapshotTime))
            {
                // Error rows are ordered by host name and then newest first within each host,
                // unlike BuildTemplate, where time is the main order.
                try
                {
                    string rowText;
                    if (!string.IsNullOrEmpty(result.Label) && result.Label == "WAN")
                    {
                        sb1.AppendLine(BuildWanRowTemplate(logger, errorProvider, result, productName, out rowText, notificationPath));
                        sbText.AppendLine(rowText + System.Environment.NewLine);
                    }
                    else
                    {
                        sb1.AppendLine(BuildRowTemplate(logger, errorProvider, result, productName, out rowText, notificationPath));
                        sbText.AppendLine(rowText + System.Environment.NewLine);
                    }
                }
                catch (Exception ex)
                {
                    logger.Trace(typeof(HTMLTemplateProvider).ToString(), ex);
                }
            }

            // Restore rows get their own heading after the error rows, in both the HTML and the
            // text view.
            if (restoreResults.Any())
            {
                sb1.AppendLine(@"<hr \><h3>Restore Operations</h3>");
                sbText.AppendLine(System.Environment.NewLine + "Restore Operations" + System.Environment.NewLine);
            }

            // Restore rows use the same ordering, host name and then RestoreTime descending, and
            // always go through the restore row builder, whatever their label.
            foreach (var result in restoreResults.OrderBy(x => x.HostName).ThenByDescending(x => x.RestoreTime))
            {
                try
                {
                    string rowText;
                    sb1.AppendLine(BuildRowTemplate(logger, errorProvider, result, productName, out rowText, notificationPath));
                    sbText.AppendLine(rowText + System.Environment.NewLine);
                }
                catch (Exception ex)
                {
                    logger.Trace(typeof(HTMLTemplateProvider).ToString(), ex);
                }
            }

            // Header
            sb.AppendLine(new Templates.EmailHeader(false, runningLimitedFunctionality).TransformText());
            // The licence block goes immediately after the header and before the status section,
            // so expiry warnings are the first thing shown in the body.
            sb.Append(sb2.ToString());

            // The status template receives the summaries, the old-backup cutoff, whether any host
            // issues exist, the error and restore row HTML from sb1, and the immutable-issue
            // count, and lays them out itself. hostIssues must be non-null here, because Any is
            // called on it.
            Templates.ConfiguredVirtualMachineStatus ConfiguredVirtualMachineStatus = new Templates.ConfiguredVirtualMachineStatus(virtualMachineSummary, oldBackups, hostIssues.Any(), sb1.ToString(), numberOfVmsThatHaveImmutableIssues);
            sb.AppendLine(ConfiguredVirtualMachineStatus.TransformText());

            // Footer
            sb.AppendLine(new Templates.EmailFooter(false, smaLicense, updateUrl, machineName).TransformText());

            // The text view was filled in the order licences, errors, restores, even though the
            // HTML places the status template between the licences and the rows.
            textView = sbText.ToString();

            return sb.ToString();
        }

        /// <summary>
        /// Turns a stored error item into display text. ErrorCode holds a resource key and its
        /// format arguments joined by "|^|". When the key is found in the Exceptions resources, the
        /// formatted message is followed by the key in parentheses; otherwise the bare key is
        /// returned. Finally [%PRODUCTNAME%] is replaced with the product name, or with a fixed
        /// default name when none is given.
        /// </summary>
        private static string TranslateErrorCode(ErrorMessageItem errorItem, string productName)
        {
            // Example: "KeyA|^|disk1|^|42" splits into temp = ["KeyA", "disk1", "42"], giving args
            // = ["disk1", "42"]. A code with no separator gives an empty args array.
            var temp = errorItem.ErrorCode.Split(new string[] { "|^|" }, StringSplitOptions.None);
            object[] args = new object[temp.Length - 1];
            for (int i = 1; i < temp.Length; i++)
                args[i - 1] = temp[i];

            // GetString returns null for a key that has no resource. In that case the raw key is
            // used as the whole message and no formatting is attempted.
            string formatString = Exceptions.ResourceManager.GetString(temp[0]);
            // The default is applied before formatting but only used in the final Replace, so the
            // placeholder is substituted even when it comes from the arguments.
            if (string.IsNullOrEmpty(productName))
            {
                productName = "VM Backup";
            }
            string str;
            try
            {
                // String.Format throws FormatException when the resource refers to more arguments
                // than the code carried, for example {2} with only two arguments. That sends
                // execution to the fallback below.
                str = formatString == null ? temp[0] : String.Format(formatString, args) + " (" + temp[0] + ")";
            }
            catch
            {
                // Try unrolling ErrorParameters instead.
                try
                {
                    // The fallback formats with the item's ErrorParameters instead. If those fail
                    // too, or ErrorParameters is null, only the key is shown.
                    str = formatString == null ? temp[0] : String.Format(formatString, errorItem.ErrorParameters.Cast<object>().ToArray()) + " (" + temp[0] + ")";
                }
                catch
                {
                    str = temp[0];
                }
            }

            // The replacement runs on the finished text, so the placeholder is substituted whether
            // it came from the resource string or from an argument.
            str = str.Replace("[%PRODUCTNAME%]", productName);
            return str;
        }

        /// <summary>
        /// Builds one HTML row and its text line for a restore, fire drill, verification or instant
        /// boot. The operation type selects the status wording; a start time of DateTime.MinValue
        /// switches the message to latest-backup wording. The error repository is queried only for
        /// warnings or failures. status ends as 0 (success), 1 (warning) or 2 (error), and it
        /// chooses the icon and colour placed into the shared row template.
        /// </summary>
        public static string BuildRowTemplate(ILogProvider logger, IErrorRepositoryProvider errorProvider, RestoreNotification Result, string productName, out string TextView, string notificationPath)
        {
            TextView = "";

            StringBuilder sb = new StringBuilder();
            // "Main Module" is blanked so that both the HTML cell and the text line leave the
            // module out. The restore row does not shorten long names, unlike the backup rows.
            string moduleName = Result.ModuleFriendlyName;
            if (moduleName == "Main Module")
                moduleName = "";
            string timestamp = "";
            string statusString = "";
            string messageString = "";
            int status = 0;

            // Timestamp
            DateTime snapshotTime = Result.SnapshotTime;
            string dateString = "";
            // Only the hour and minute are shown. The date part becomes the localized today or
            // yesterday word, or a full date. Example: a snapshot at 14:05 yesterday yields
            // "<yesterday> <at> 14:05".
            string hourString = snapshotTime.ToString("HH:mm");
            if (snapshotTime.Date == DateTime.Today)
            {
                dateString = Lannoto.Resources.Strings.NotificationResources.str_Today;
            }
            else if (snapshotTime.Date == DateTime.Today.AddDays(-1))
            {
                dateString = Lannoto.Resources.Strings.NotificationResources.str_Yesterday;
            }
            else
            {
                dateString = snapshotTime.ToString("dd MMMM yyyy");
            }


            // RestoreTime is the time of the backup that was restored. It goes into the message as
            // dd-MMM-yyyy HH:mm, unless it is DateTime.MinValue.
            DateTime restoreTime = Result.RestoreTime;
            string restoreTimeString = restoreTime.ToString("dd-MMM-yyyy HH:mm");

            // Duration
            var restoreDuration = Result.RestoreDuration;
            string durationString = "";
            // Only the two largest units are kept. Example: 1 day 2 h 30 min formats days, hours
            // and minutes through String2528; 2 h 5 min uses the h/m resource; 1 min 40 s shows "1
            // <minute>"; 45 s shows "45 <seconds>". Seconds appear only when the duration is under
            // one minute, and a zero duration shows "0 <seconds>".
            if (restoreDuration.Days > 0)
                durationString = string.Format(Lannoto.Resources.Strings.NotificationResources.String2528, restoreDuration.Days, restoreDuration.Hours, restoreDuration.Minutes);
            else if (restoreDuration.Hours > 0)
                durationString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_MailNotification_h_m, restoreDuration.Hours, restoreDuration.Minutes);
            else if (restoreDuration.Minutes > 0)
                durationString = string.Format("{0} {1}", restoreDuration.Minutes, restoreDuration.Minutes == 1 ? Lannoto.Resources.Strings.NotificationResources.str_minute : Lannoto.Resources.Strings.NotificationResources.str_minutes);
            else
                durationString = string.Format("{0} {1}", restoreDuration.Seconds, restoreDuration.Seconds == 1 ? Lannoto.Resources.Strings.NotificationResources.str_second : Lannoto.Resources.Strings.NotificationResources.str_seconds);


            // Build whole time string
            timestamp = dateString + " " + Lannoto.Resources.Strings.NotificationResources.str_at + " " + hourString;

            // Main backup operation status
            if (Result.RestoreResult == RestoreResult.Success)
            {
                // For the status text the checks run fire drill, then verification, then instant
                // boot. A result with several flags set takes the first match.
                if (Result.FireDrill)
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Fire_Drill_Successful;
                else if (Result.VerifiedOnly)
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Verification_Successful1;
                else if(Result.InstantBoot)
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Instant_Boot_Recovery_Successful;
                else
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Restore_Successful1;


                // A start time of MinValue means no specific backup time was recorded, so the
                // latest-backup sentences are used. Fire drill and plain restore share the same
                // latest-backup wording.
                if (restoreTime == DateTime.MinValue)
                {
                    if (Result.FireDrill)
                        messageString = String.Format(Lannoto.Resources.Strings.NotificationResources.str_Successfully_restored_the_latest_backup, durationString);
                    else if(Result.VerifiedOnly)
                        messageString = String.Format(Lannoto.Resources.Strings.NotificationResources.str_Successfully_verified_the_latest_backup, durationString);
                    else if (Result.InstantBoot)
                        messageString = String.Format(Lannoto.Resources.Strings.NotificationResources.str_Successfully_recovered_the_latest_backup, durationString);
                    else
                        messageString = String.Format(Lannoto.Resources.Strings.NotificationResources.str_Successfully_restored_the_latest_backup, durationString);
                }
                else if(Result.FireDrill)
                    messageString = String.Format(Lannoto.Resources.Strings.NotificationResources.str_Successfully_restored_the_backup_of1, restoreTimeString, durationString);
                else if (Result.InstantBoot)
                    messageString = String.Format(Lannoto.Resources.Strings.NotificationResources.str_Successfully_recovered_the_backup_of, restoreTimeString, durationString);
                else if (Result.VerifiedOnly)
                    messageString = String.Format(Lannoto.Resources.Strings.NotificationResources.str_Successfully_verified_the_backup_of1, restoreTimeString, durationString);
                else 
                    messageString = String.Format(Lannoto.Resources.Strings.NotificationResources.str_Successfully_restored_the_backup_of, restoreTimeString, durationString);

                // A successful restore with warnings becomes status 1, and each stored message
                // item is appended after a <br/>, newest message first.
                if (Result.HasWarnings)
                {
                    status = 1;

                    // Every lookup runs in three steps, begin, fetch by job id and end, with null
                    // passed for all three begin arguments. The end call comes after the fetch, so
                    // the query is closed before the results are translated.
                    String sequenceId = (errorProvider.BeginErrorMessageQuery(null, null, null));

                    var errorMessages = errorProvider.GetFullErrorMessagesForJobs(sequenceId, new List<string>() { Result.JobId });

                    errorProvider.EndErrorMessageQuery(sequenceId);

                    foreach (var errorMessage in errorMessages.OrderByDescending(x => x.ErrorTime))
                    {
                        foreach (var item in errorMessage.Items)
                        {
                            messageString = messageString + "<br/>" + TranslateErrorCode(item, productName);
                        }

                    }
                }
            }
            else
            {
                // A failed restore replaces the success message entirely with the stored error
                // items. The status-text precedence is the same as for success.
                if (Result.FireDrill)
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Fire_Drill_Failed;
                else if (Result.VerifiedOnly)
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Verification_Failed;
                else if (Result.InstantBoot)
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Instant_Boot_Recovery_Failed;
                else
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Restore_Failed;

                // Any failure is at least a warning. It rises to error (2) only through the check
                // below.
                status = 1;

                
                String sequenceId = (errorProvider.BeginErrorMessageQuery(null, null, null));
                
                var errorMessages = errorProvider.GetFullErrorMessagesForJobs(sequenceId, new List<string>() { Result.JobId });

                errorProvider.EndErrorMessageQuery(sequenceId);

                messageString = "";

                bool first = true;

                // Messages are processed newest first. The first item has no leading <br/>; every
                // later item is separated by one.
                foreach (var errorMessage in errorMessages.OrderByDescending(x => x.ErrorTime))
                {
                    // Only an Error-severity message that is not marked HidePopup turns the row
                    // red. Once status reaches 2 it never drops back.
                    if (errorMessage.Severity == ErrorMessageSeverity.Error)
                    {
                        if (!errorMessage.HidePopup)
                            status = 2;
                    }

                    foreach (var item in errorMessage.Items)
                    {
                        if (!first)
                            messageString = messageString + "<br/>";
                        
                        messageString = messageString + TranslateErrorCode(item, productName);
                        first = false;
                    }

                }


            }

            // The row text comes from the cached template or from the file, and the placeholders
            // are replaced in this StringBuilder. Each Replace call replaces every occurrence, so
            // a placeholder may appear more than once in a custom template.
            sb.AppendLine(LoadRowTemplate(logger, notificationPath));

            // The icon values are cid: references, so they resolve against images embedded in the
            // email under those content ids. A status outside 0 to 2 would leave the placeholder
            // in place, but the code above only ever assigns 0, 1 or 2.
            if (status == 0)
                sb.Replace("[%STATUSICONSRC%]", @"cid:iconSuccess");
            else if (status == 1)
                sb.Replace("[%STATUSICONSRC%]", @"cid:iconWarning");
            else if (status == 2)
                sb.Replace("[%STATUSICONSRC%]", @"cid:iconError");
            // The status cell colour follows the same mapping: 0 green, 1 orange, 2 red.
            if (status == 0)
                sb.Replace("[%BACKUPSTATUSCOLOUR%]", @"#008000");
            else if (status == 1)
                sb.Replace("[%BACKUPSTATUSCOLOUR%]", @"#FFA500");
            else if (status == 2)
                sb.Replace("[%BACKUPSTATUSCOLOUR%]", @"#FF0000");

            // The values are inserted without HTML encoding; the message keeps its <br/>
            // separators as markup.
            sb.Replace("[%MODULENAME%]", moduleName);
            sb.Replace("[%TIMESTAMP%]", timestamp);
            sb.Replace("[%BACKUPSTATUS%]", statusString);
            sb.Replace("[%MESSAGE%]", messageString);
            // The built-in default template has no [%HOSTNAME%] placeholder, so this replacement
            // has an effect only with a template file that contains one.
            sb.Replace("[%HOSTNAME%]", Result.HostName);


            // Text line shape: "timestamp: (module) status - message". The module and its
            // parentheses are left out when the module name is blank. The message is the same
            // string used in the HTML, <br/> separators included.
            TextView = string.Format("{0}: {1}{2} - {3}", timestamp, moduleName == "" ? "" : "(" + moduleName + ") ", statusString, messageString);

            return sb.ToString();
        }

        /// <summary>
        /// Returns the HTML from the DisconnectedHosts template, plus a plain-text warning that
        /// lists each host label. Null or empty input returns an empty string and empty text, so
        /// callers may pass either.
        /// </summary>
        public static string BuildDisconnetedHostTemplate(ILogProvider logger, IErrorRepositoryProvider errorProvider, List<HostBase> hostIssues, string productName, out string textView, string notificationPath)
        {
            textView = "";

            if (hostIssues == null || hostIssues.Count == 0)
            {
                return string.Empty;
            }

            // The HTML is produced entirely by the DisconnectedHosts text template; the logger,
            // error provider, product name and path parameters are not used here.
            var template = new Templates.DisconnectedHosts(hostIssues);

            string htmlStr = template.TransformText();

            StringBuilder sbStr = new StringBuilder();

            // The lines already end in NewLine and AppendLine adds another, so every entry in the
            // text view is followed by a blank line.
            sbStr.AppendLine("Disconnected Host Warning" + System.Environment.NewLine);
            sbStr.AppendLine(System.Environment.NewLine);
            sbStr.AppendLine("The following Vellarel Host Agents are not connected. Backup and Restore Operations for VMs on these Hosts will not run. Please address immediately from the Host screen in the Management Console." + System.Environment.NewLine);

            // Hosts are listed in the order given; nothing is sorted here.
            foreach (var item in hostIssues)
            {
                sbStr.AppendLine("- " + item.HostLabel + System.Environment.NewLine);
            }

            textView = sbStr.ToString();

            return htmlStr;
        }

        /// <summary>
        /// Builds one HTML row and its text line for a backup or replication result. On success the
        /// message is assembled from changed-data size, compression, change type, warning count,
        /// crash-consistency notes and duration, followed by stored warnings. On failure it
        /// consists of the stored error items only. status ends as 0, 1 or 2 and selects the icon
        /// and colour, as in the restore row.
        /// </summary>
        public static string BuildRowTemplate(ILogProvider logger, IErrorRepositoryProvider errorProvider, OperationNotification Result, string productName, out string TextView, string notificationPath)
        {
            TextView = "";

            StringBuilder sb = new StringBuilder();
            // Names longer than 50 characters are cut to 45 and followed by "...". Example: a
            // 60-character name becomes 48 characters, while a name of exactly 50 is kept whole.
            string moduleName = Result.moduleName.Length > 50 ? Result.moduleName.Substring(0, 45) + "..." : Result.moduleName;
            if (moduleName == "Main Module")
                moduleName = "";
            string timestamp = "";
            string statusString = "";
            string messageString = "";
            int status = 0;

            // Timestamp
            DateTime snapshotTime = Result.SnapshotTime;
            string dateString = "";
            string hourString = snapshotTime.ToString("HH:mm");
            // The date word is chosen against the local DateTime.Today, so the same snapshot can
            // show as today in one email and as yesterday in the next day's.
            if (snapshotTime.Date == DateTime.Today)
            {
                dateString = Lannoto.Resources.Strings.NotificationResources.str_Today;
            }
            else if (snapshotTime.Date == DateTime.Today.AddDays(-1))
            {
                dateString = Lannoto.Resources.Strings.NotificationResources.str_Yesterday;
            }
            else
            {
                dateString = snapshotTime.ToString("dd MMMM yyyy");
            }

            // Build whole time string
            timestamp = dateString + " " + Lannoto.Resources.Strings.NotificationResources.str_at + " " + hourString;

            // Main backup operation status
            if (Result.SnapshotResult == BaseResult.Success)
            {
                // Skipped files take priority over the VSS outcome for the status text; the
                // crash-consistent note is added to the message later either way.
                if (Result.TotalErrors > 0)
                {
                    statusString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_Warning2, Result.TotalErrors, Result.TotalErrors == 1 ? Lannoto.Resources.Strings.NotificationResources.str_Skipped_File : Lannoto.Resources.Strings.NotificationResources.str_Skipped_Files);
                    status = 1;
                }
                else
                {
                    // A CrashConsistent result and a VSS Failure produce the same crash-consistent
                    // status and both set warning level.
                    if (Result.VSSResult == SnapshotResult.CrashConsistent)
                    {
                        statusString = Lannoto.Resources.Strings.NotificationResources.str_Crash_consistent_backup;
                        status = 1;
                    }
                    else if (Result.VSSResult == SnapshotResult.Failure)
                    {
                        statusString = Lannoto.Resources.Strings.NotificationResources.str_Crash_consistent_backup;
                        status = 1;
                    }
                    else
                    {
                        statusString = Lannoto.Resources.Strings.NotificationResources.str_Successful_Backup;
                    }
                }
                // Replication replaces the status text and resets status to 0, even after skipped
                // files set it to 1. The VSS and HasWarnings checks further down can still raise
                // it back to 1.
                if (Result.JobOperationType == JobOperationType.Replication)
                {
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Successful_Replication;
                    status = 0;
                }

                // latestBackupString holds the changed data and becomes "X compressed to Y" when
                // the compressed size renders differently; messageSizeString is the sentence built
                // around it.
                string latestBackupString = "";
                string messageSizeString = "";
                string latestBackupCompressedSizeString = "";

                // Backup sizes
                if (Result.ChangeInLatest > (1024 * 1024 * 1024))
                {
                    // The thresholds are strict greater-than, with values divided by powers of
                    // 1024 and rounded to two decimals. Example: 1,572,864 bytes is above 1 MiB
                    // and shows as "1.5 <MB>", while exactly 1024 bytes stays "1024 <bytes>".
                    latestBackupString = Math.Round(((double)Result.ChangeInLatest) / (1024 * 1024 * 1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_GB;
                }
                else if (Result.ChangeInLatest > (1024 * 1024))
                {
                    latestBackupString = Math.Round(((double)Result.ChangeInLatest) / (1024 * 1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_MB;
                }
                else if (Result.ChangeInLatest > (1024))
                {
                    latestBackupString = Math.Round(((double)Result.ChangeInLatest) / (1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_KB;
                }
                else
                {
                    // Values of 1024 or less are shown as whole bytes, with no division.
                    latestBackupString = Math.Round((double)Result.ChangeInLatest).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_bytes2;
                }

                // The compressed size uses the same thresholds, but its MB and KB unit text comes
                // from the MB1 and KB1 resources instead of MB and KB.
                if (Result.ChangeInLatestCompressed > (1024 * 1024 * 1024))
                {
                    latestBackupCompressedSizeString = Math.Round(((double)Result.ChangeInLatestCompressed) / (1024 * 1024 * 1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_GB;
                }
                else if (Result.ChangeInLatestCompressed > (1024 * 1024))
                {
                    latestBackupCompressedSizeString = Math.Round(((double)Result.ChangeInLatestCompressed) / (1024 * 1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_MB1;
                }
                else if (Result.ChangeInLatestCompressed > (1024))
                {
                    latestBackupCompressedSizeString = Math.Round(((double)Result.ChangeInLatestCompressed) / (1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_KB1;
                }
                else
                {
                    latestBackupCompressedSizeString = Math.Round((double)Result.ChangeInLatestCompressed).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_bytes2;
                }

                // The sizes are compared as rendered strings, unit text included. When both render
                // identically, a single size is shown instead of "X compressed to X".
                if (latestBackupString != latestBackupCompressedSizeString)
                {
                    latestBackupString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_compressed_to, latestBackupString, latestBackupCompressedSizeString);
                }

                // The message cases are checked in order: first backup; nothing changed at all
                // (zero changes, unchanged tree view, zero latest and history change); tree view
                // changed, which uses the included-folders wording whether or not TotalChanges is
                // zero; otherwise the plain backed-up wording.
                if (Result.FirstBackup)
                {
                    messageSizeString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_First_Backup_backed_up, latestBackupString);
                }
                else if (Result.TotalChanges == 0 && Result.TreeViewChanged == false && Result.ChangeInLatest == 0 && Result.ChangeInHistory == 0)
                {
                    messageSizeString = Lannoto.Resources.Strings.NotificationResources.str_No_changes;
                }
                else if (Result.TreeViewChanged == true && Result.TotalChanges == 0)
                {
                    messageSizeString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_Backed_up_total_of_for_included1, latestBackupString);
                }
                else if (Result.TreeViewChanged == true && Result.TotalChanges != 0)
                {
                    messageSizeString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_Backed_up_total_of_for_included1, latestBackupString);
                }
                else
                {
                    messageSizeString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_Backed_up_total_of_for, latestBackupString);
                }

                // The warning count is shown in parentheses, singular for exactly one. Example: 3
                // skipped files appends " (3 <warnings>)".
                if (Result.TotalErrors > 0)
                {
                    messageSizeString = messageSizeString + " (" + Result.TotalErrors.ToString() + (Result.TotalErrors == 1 ? " " + Lannoto.Resources.Strings.NotificationResources.str_warning : " " + Lannoto.Resources.Strings.NotificationResources.str_warnings) + ")";
                }

                // This removes the localized "total of bytes for" phrase and its trailing space
                // wherever it now appears in the sentence.
                messageSizeString = messageSizeString.Replace(Lannoto.Resources.Strings.NotificationResources.str_total_of_bytes_for + " ", "");

                // The crash-consistent note is appended after the size and warning text and before
                // the duration, and it forces at least warning level even for replication.
                if (Result.VSSResult == SnapshotResult.CrashConsistent)
                {
                    status = 1;
                    messageSizeString = messageSizeString + " " + Lannoto.Resources.Strings.NotificationResources.str_WARNING_Backed_up_in_crash_consistent;
                }
                else if (Result.VSSResult == SnapshotResult.Failure)
                {
                    status = 1;
                    messageSizeString = messageSizeString + " " + Lannoto.Resources.Strings.NotificationResources.str_WARNING_Backed_up_in_crash_consistent;
                }

                // The duration keeps only the two largest units, as in the restore row: days with
                // hours and minutes, hours with minutes, minutes alone, or seconds alone below one
                // minute.
                var snapshotDuration = Result.SnapshotDuration;
                string durationString = "";
                if (snapshotDuration.Days > 0)
                    durationString = string.Format(Lannoto.Resources.Strings.NotificationResources.String2528, snapshotDuration.Days, snapshotDuration.Hours, snapshotDuration.Minutes);
                else if (snapshotDuration.Hours > 0)
                    durationString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_MailNotification_h_m, snapshotDuration.Hours, snapshotDuration.Minutes);
                else if (snapshotDuration.Minutes > 0)
                    durationString = string.Format("{0} {1}", snapshotDuration.Minutes, snapshotDuration.Minutes == 1 ? Lannoto.Resources.Strings.NotificationResources.str_minute : Lannoto.Resources.Strings.NotificationResources.str_minutes);
                else
                    durationString = string.Format("{0} {1}", snapshotDuration.Seconds, snapshotDuration.Seconds == 1 ? Lannoto.Resources.Strings.NotificationResources.str_second : Lannoto.Resources.Strings.NotificationResources.str_seconds);

                // The duration is always the last part of the summary sentence, after any warning
                // count or crash note.
                messageSizeString = messageSizeString + string.Format(Lannoto.Resources.Strings.NotificationResources.str_Duration1, durationString);

                messageString = messageSizeString;

                // Stored warnings are appended after the summary, each preceded by <br/>, with
                // messages newest first.
                if (Result.HasWarnings)
                {
                    status = 1;

                    String sequenceId = (errorProvider.BeginErrorMessageQuery(null, null, null));

                    var errorMessages = errorProvider.GetFullErrorMessagesForJobs(sequenceId, new List<string>() { Result.JobId });

                    errorProvider.EndErrorMessageQuery(sequenceId);

                    foreach (var errorMessage in errorMessages.OrderByDescending(x => x.ErrorTime))
                    {
                        foreach (var item in errorMessage.Items)
                        {
                            messageString = messageString + "<br/>" + TranslateErrorCode(item, productName);
                        }

                    }
                }
            }
            else
            {
                // Later checks override earlier ones, so the status text resolves as replication
                // over retention over host disconnection over plain failed backup.
                statusString = Lannoto.Resources.Strings.NotificationResources.str_Failed_Backup;
                if (Result.IsHostDisconnection)
                {
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Host_Disconnection;
                }
                if (Result.IsRetention)
                {
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Failed_Retention;
                }
                if (Result.JobOperationType == JobOperationType.Replication)
                {
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Failed_Replication;
                }

                // Any failure starts at warning level; an unhidden Error-severity message below
                // raises it to 2.
                status = 1;

                String sequenceId = (errorProvider.BeginErrorMessageQuery(null, null, null));

                var errorMessages = errorProvider.GetFullErrorMessagesForJobs(sequenceId, new List<string>() { Result.JobId });

                errorProvider.EndErrorMessageQuery(sequenceId);

                messageString = "";

                // count totals the translated items over all messages and is used only for the
                // console line after the loop.
                int count = 0;
                bool first = true;

                foreach (var errorMessage in errorMessages.OrderByDescending(x => x.ErrorTime))
                {
                    if (errorMessage.Severity == ErrorMessageSeverity.Error)
                    {
                        if (!errorMessage.HidePopup)
                            status = 2;
                    }

                    foreach (var item in errorMessage.Items)
                    {
                        if (!first)
                            messageString = messageString + "<br/>";

                        messageString = messageString + TranslateErrorCode(item, productName);
                        first = false;
                        count++;
                    }

                }

                // This goes to standard output, not to the logger.
                Console.WriteLine("{0} errors found in notification", count);
            }

            // Placeholder substitution matches the restore row, apart from the host-name handling
            // below.
            sb.AppendLine(LoadRowTemplate(logger, notificationPath));

            if (status == 0)
                sb.Replace("[%STATUSICONSRC%]", @"cid:iconSuccess");
            else if (status == 1)
                sb.Replace("[%STATUSICONSRC%]", @"cid:iconWarning");
            else if (status == 2)
                sb.Replace("[%STATUSICONSRC%]", @"cid:iconError");
            if (status == 0)
                sb.Replace("[%BACKUPSTATUSCOLOUR%]", @"#008000");
            else if (status == 1)
                sb.Replace("[%BACKUPSTATUSCOLOUR%]", @"#FFA500");
            else if (status == 2)
                sb.Replace("[%BACKUPSTATUSCOLOUR%]", @"#FF0000");

            sb.Replace("[%MODULENAME%]", moduleName);
            sb.Replace("[%TIMESTAMP%]", timestamp);
            sb.Replace("[%BACKUPSTATUS%]", statusString);
            sb.Replace("[%MESSAGE%]", messageString);
            // For a host disconnection the host placeholder is removed together with its
            // surrounding parentheses. Only a template that writes it as "([%HOSTNAME%])" loses it
            // fully; any other form keeps the raw placeholder.
            if (Result.IsHostDisconnection)
            {
                sb.Replace("([%HOSTNAME%])", string.Empty);
            }
            else
            {
                sb.Replace("[%HOSTNAME%]", Result.HostName);
            }

            // Same text-line shape as the restore row: "timestamp: (module) status - message".
            TextView = string.Format("{0}: {1}{2} - {3}", timestamp, moduleName == "" ? "" : "(" + moduleName + ") ", statusString, messageString);

            return sb.ToString();
        }

        /// <summary>
        /// Builds the row for a result labelled "WAN". It follows the backup row closely but uses
        /// copy wording. It has no first-backup case, no VSS or crash-consistent handling and no
        /// replication override, and a failure has a single status text with no disconnection or
        /// retention variants.
        /// </summary>
        public static string BuildWanRowTemplate(ILogProvider logger, IErrorRepositoryProvider errorProvider, OperationNotification Result, string productName, out string TextView, string notificationPath)
        {
            TextView = "";

            StringBuilder sb = new StringBuilder();
            // Module names are shortened to 45 characters plus "..." above 50, as in the backup
            // row.
            string moduleName = Result.moduleName.Length > 50 ? Result.moduleName.Substring(0, 45) + "..." : Result.moduleName;
            if (moduleName == "Main Module")
                moduleName = "";
            string timestamp = "";
            string statusString = "";
            string messageString = "";
            int status = 0;

            // Timestamp
            DateTime snapshotTime = Result.SnapshotTime;
            string dateString = "";
            string hourString = snapshotTime.ToString("HH:mm");
            if (snapshotTime.Date == DateTime.Today)
            {
                dateString = Lannoto.Resources.Strings.NotificationResources.str_Today;
            }
            else if (snapshotTime.Date == DateTime.Today.AddDays(-1))
            {
                dateString = Lannoto.Resources.Strings.NotificationResources.str_Yesterday;
            }
            else
            {
                dateString = snapshotTime.ToString("dd MMMM yyyy");
            }


            // Build whole time string
            timestamp = dateString + " " + Lannoto.Resources.Strings.NotificationResources.str_at + " " + hourString;

            // Main backup operation status
            if (Result.SnapshotResult == BaseResult.Success)
            {
                // Skipped files set the warning status text and level; otherwise the row reports a
                // successful copy at level 0.
                if (Result.TotalErrors > 0)
                {
                    statusString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_Warning2, Result.TotalErrors, Result.TotalErrors == 1 ? Lannoto.Resources.Strings.NotificationResources.str_Skipped_File : Lannoto.Resources.Strings.NotificationResources.str_Skipped_Files);
                    status = 1;
                }
                else
                {
                    // Without skipped files the level stays 0 unless HasWarnings raises it below.
                    statusString = Lannoto.Resources.Strings.NotificationResources.str_Successful_Offsite_Copy;
                }

                string latestBackupString = "";
                string messageSizeString = "";
                string latestBackupCompressedSizeString = "";

                // Copied sizes
                if (Result.ChangeInLatest > (1024 * 1024 * 1024))
                {
                    latestBackupString = Math.Round(((double)Result.ChangeInLatest) / (1024 * 1024 * 1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_GB;
                }
                else if (Result.ChangeInLatest > (1024 * 1024))
                {
                    latestBackupString = Math.Round(((double)Result.ChangeInLatest) / (1024 * 1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_MB;
                }
                else if (Result.ChangeInLatest > (1024))
                {
                    latestBackupString = Math.Round(((double)Result.ChangeInLatest) / (1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_KB;
                }
                else
                {
                    latestBackupString = Math.Round((double)Result.ChangeInLatest).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_bytes2;
                }

                // Sizes are scaled and rounded exactly as in the backup row, with the compressed
                // value taking its MB and KB units from the MB1 and KB1 resources.
                if (Result.ChangeInLatestCompressed > (1024 * 1024 * 1024))
                {
                    latestBackupCompressedSizeString = Math.Round(((double)Result.ChangeInLatestCompressed) / (1024 * 1024 * 1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_GB;
                }
                else if (Result.ChangeInLatestCompressed > (1024 * 1024))
                {
                    latestBackupCompressedSizeString = Math.Round(((double)Result.ChangeInLatestCompressed) / (1024 * 1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_MB1;
                }
                else if (Result.ChangeInLatestCompressed > (1024))
                {
                    latestBackupCompressedSizeString = Math.Round(((double)Result.ChangeInLatestCompressed) / (1024), 2).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_KB1;
                }
                else
                {
                    latestBackupCompressedSizeString = Math.Round((double)Result.ChangeInLatestCompressed).ToString() + " " + Lannoto.Resources.Strings.NotificationResources.str_bytes2;
                }

                if (latestBackupString != latestBackupCompressedSizeString)
                {
                    latestBackupString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_compressed_to, latestBackupString, latestBackupCompressedSizeString);
                }

                // "No changes" needs all four indicators at zero or false. A changed tree view
                // selects the included/excluded-folders copy wording no matter what TotalChanges
                // is.
                if (Result.TotalChanges == 0 && Result.TreeViewChanged == false && Result.ChangeInLatest == 0 && Result.ChangeInHistory == 0)
                {
                    messageSizeString = Lannoto.Resources.Strings.NotificationResources.str_No_changes;
                }
                else if (Result.TreeViewChanged == true && Result.TotalChanges == 0)
                {
                    messageSizeString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_Copied_for_included_excluded_folders, latestBackupString);
                }
                else if (Result.TreeViewChanged == true && Result.TotalChanges != 0)
                {
                    messageSizeString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_Copied_for_included_excluded_folders, latestBackupString);
                }
                else
                {
                    messageSizeString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_Copied_for, latestBackupString);
                }

                if (Result.TotalErrors > 0)
                {
                    messageSizeString = messageSizeString + " (" + Result.TotalErrors.ToString() + (Result.TotalErrors == 1 ? " " + Lannoto.Resources.Strings.NotificationResources.str_warning : " " + Lannoto.Resources.Strings.NotificationResources.str_warnings) + ")";
                }

                // As in the backup row, the "total of bytes for" phrase and its trailing space are
                // removed from the finished sentence.
                messageSizeString = messageSizeString.Replace(Lannoto.Resources.Strings.NotificationResources.str_total_of_bytes_for + " ", "");


                // The duration shows at most two units, with seconds only for durations under a
                // minute.
                var snapshotDuration = Result.SnapshotDuration;
                string durationString = "";
                if (snapshotDuration.Days > 0)
                    durationString = string.Format(Lannoto.Resources.Strings.NotificationResources.String2528, snapshotDuration.Days, snapshotDuration.Hours, snapshotDuration.Minutes);
                else if (snapshotDuration.Hours > 0)
                    durationString = string.Format(Lannoto.Resources.Strings.NotificationResources.str_MailNotification_h_m, snapshotDuration.Hours, snapshotDuration.Minutes);
                else if (snapshotDuration.Minutes > 0)
                    durationString = string.Format("{0} {1}", snapshotDuration.Minutes, snapshotDuration.Minutes == 1 ? Lannoto.Resources.Strings.NotificationResources.str_minute : Lannoto.Resources.Strings.NotificationResources.str_minutes);
                else
                    durationString = string.Format("{0} {1}", snapshotDuration.Seconds, snapshotDuration.Seconds == 1 ? Lannoto.Resources.Strings.NotificationResources.str_second : Lannoto.Resources.Strings.NotificationResources.str_seconds);

                messageSizeString = messageSizeString + string.Format(Lannoto.Resources.Strings.NotificationResources.str_Duration1, durationString);

                messageString = messageSizeString;

                // Stored warnings are appended after the summary sentence, newest message first,
                // each after a <br/>.
                if (Result.HasWarnings)
                {
                    status = 1;

                    String sequenceId = (errorProvider.BeginErrorMessageQuery(null, null, null));

                    var errorMessages = errorProvider.GetFullErrorMessagesForJobs(sequenceId, new List<string>() { Result.JobId });

                    errorProvider.EndErrorMessageQuery(sequenceId);

                    foreach (var errorMessage in errorMessages.OrderByDescending(x => x.ErrorTime))
                    {
                        foreach (var item in errorMessage.Items)
                        {
                            messageString = messageString + "<br/>" + TranslateErrorCode(item, productName);
                        }

                    }
                }
            }
            else
            {
                // A failed copy shows one fixed status text. The message is rebuilt from the
                // stored error items alone.
                statusString = Lannoto.Resources.Strings.NotificationResources.str_Failed_Offsite_Copy;

                status = 1;

                String sequenceId = (errorProvider.BeginErrorMessageQuery(null, null, null));

                var errorMessages = errorProvider.GetFullErrorMessagesForJobs(sequenceId, new List<string>() { Result.JobId });

                errorProvider.EndErrorMessageQuery(sequenceId);

                messageString = "";

                bool first = true;

                foreach (var errorMessage in errorMessages.OrderByDescending(x => x.ErrorTime))
                {
                    if (errorMessage.Severity == ErrorMessageSeverity.Error)
                    {
                        if (!errorMessage.HidePopup)
                            status = 2;
                    }

                    foreach (var item in errorMessage.Items)
                    {
                        if (!first)
                            messageString = messageString + "<br/>";

                        messageString = messageString + TranslateErrorCode(item, productName);
                        first = false;
                    }

                }
            }

            sb.AppendLine(LoadRowTemplate(logger, notificationPath));

            if (status == 0)
                sb.Replace("[%STATUSICONSRC%]", @"cid:iconSuccess");
            else if (status == 1)
                sb.Replace("[%STATUSICONSRC%]", @"cid:iconWarning");
            else if (status == 2)
                sb.Replace("[%STATUSICONSRC%]", @"cid:iconError");
            if (status == 0)
                sb.Replace("[%BACKUPSTATUSCOLOUR%]", @"#008000");
            else if (status == 1)
                sb.Replace("[%BACKUPSTATUSCOLOUR%]", @"#FFA500");
            else if (status == 2)
                sb.Replace("[%BACKUPSTATUSCOLOUR%]", @"#FF0000");

            sb.Replace("[%MODULENAME%]", moduleName);
            sb.Replace("[%TIMESTAMP%]", timestamp);
            sb.Replace("[%BACKUPSTATUS%]", statusString);
            sb.Replace("[%MESSAGE%]", messageString);
            sb.Replace("[%HOSTNAME%]", Result.HostName);

            // This builds the same "timestamp: (module) status - message" shape as the other rows,
            // by concatenation instead of String.Format.
            TextView = timestamp + ": " + (moduleName == "" ? "" : "(" + moduleName + ") ") + statusString + " - " + messageString;

            return sb.ToString();
        }

        /// <summary>
        /// Returns the row template, reading notificationPath\TemplatesV4\RowTemplate.html on first
        /// use and caching its contents. If the file is missing, the built-in default is written
        /// there and returned. If reading, creating or writing fails, the error is logged and the
        /// default is returned.
        /// </summary>
        private static string LoadRowTemplate(ILogProvider logger, string notificationPath)
        {
            // The cache ignores notificationPath, so once filled it returns the same text for
            // every path until ClearTemplateCache runs.
            if (cachedRowTemplate != "")
            {
                return cachedRowTemplate;
            }

            // The path separator is a literal backslash, so the file lives in a TemplatesV4
            // subfolder under notificationPath.
            string templatePath = Path.Combine(notificationPath, @"TemplatesV4\RowTemplate.html");

            // The default row is one table row whose cells hold the status icon, module name,
            // timestamp, coloured status text and message, as placeholders that the row builders
            // replace.
            string defaultTemplate = "\r\n" +
                "\r\n" +
                "            <tr>\r\n" +
                "            <td \r\n" +
                "                \r\n" +
                "                    style=\"font-family: Arial, Helvetica, sans-serif; font-size: 14px; font-weight: bold; color: #008000;\\\" \r\n" +
                "                    valign=\"middle\" width=\"16px\">\r\n" +
                "                <img alt=\"\" src=\"[%STATUSICONSRC%]\" \r\n" +
                "                    style=\"width: 16px; height: 16px\" /></td>\r\n" +
                "                <td \r\n" +
                "                    \r\n" +
                "                    style=\\\"font-family: Arial, Helvetica, sans-serif; font-size: 12px; color: #000080; font-style: italic;\\\" \r\n" +
                "                    valign=\"middle\" width=\"150\">[%MODULENAME%]</td>\r\n" +
                "            \r\n" +
                "            <td \r\n" +
                "                \r\n" +
                "                    style=\"font-family: Arial, Helvetica, sans-serif; font-size: 12px; color: #000000;\" \r\n" +
                "                    valign=\"middle\" width=\"100\">\r\n" +
                "                [%TIMESTAMP%]</td>\r\n" +
                "            \r\n" +
                "            <td \r\n" +
                "                \r\n" +
                "                    style=\"font-family: Arial, Helvetica, sans-serif; font-size: 12px; font-weight: bold; color: [%BACKUPSTATUSCOLOUR%];\" \r\n" +
                "                    valign=\"middle\" width=\"200\">\r\n" +
                "                &nbsp;[%BACKUPSTATUS%]</td>\r\n" +
                "            <td \r\n" +
                "                \r\n" +
                "                    style=\"font-family: Arial, Helvetica, sans-serif; font-size: 12px; color: #000000\">\r\n" +
                "                [%MESSAGE%]</td>\r\n" +
                "        </tr>\r\n" +
                "\r\n" +
                "        ";
            try
            {
                // Only text read from the file is cached. An existing file always takes priority
                // over the default.
                if (File.Exists(templatePath))
                {
                    cachedRowTemplate = File.ReadAllText(templatePath);
                    return cachedRowTemplate;
                }

                // The folder is created first because File.WriteAllText does not create missing
                // directories.
                if (!Directory.Exists(Path.Combine(notificationPath, "TemplatesV4")))
                {
                    Directory.CreateDirectory(Path.Combine(notificationPath, "TemplatesV4"));
                }
                
                // The default is saved so it can be edited on disk. It is not cached here, so the
                // next call finds the file and caches its contents then.
                File.WriteAllText(templatePath, defaultTemplate);

                // On this path the default comes back while the cache is still empty.
                return defaultTemplate;
            }
            catch (Exception Ex)
            {
                // Only the message is logged. The method goes on to return the default, so row
                // building still works when the folder cannot be read or written.
                logger.Trace(typeof(HTMLTemplateProvider).ToString(), "Cannot LoadRowTemplate.  ERROR:" + Ex.Message);
            }

            // Reached only after an exception, so callers always get a usable template, never
            // null.
            return defaultTemplate;
        }
    }
}
