/*
 * Converts backup version details into the brief DTO used for restore listings. It copies the
 * identifying fields and builds both a filename-style timestamp and an HTML label. Both timestamps
 * pass through HandleBackupVersionLabelDate first, so versions stored in local-time format are
 * converted before formatting. The list overload applies the single-item mapping to each element
 * with the same backup location.
 */
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Services.OffsiteServer.Library.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class RestoreableDataMapper
    {
        public static VersionDetailsBrief VersionDetails(VersionDetails versionDetails, BackupLocation backupLocation)
        {
            var versionDetailsBrief = new VersionDetailsBrief
            {
                CustomerId = versionDetails.CustomerId,
                VersionFormat = (int)versionDetails.VersionFormat,
                UtcTimestamp = versionDetails.Version,
                FileNameFriendlyTimeStamp = Utilities.FormatDateTime(HandleBackupVersionLabelDate(versionDetails.Version, versionDetails.VersionFormat), string.Empty, false, false, true),
                TimezoneId = versionDetails.TimezoneId,
                TimezoneOffset = versionDetails.TimezoneOffset,
                RealmId = versionDetails.RealmId
            };

            var restoreDate = Utilities.FormatDateTime(HandleBackupVersionLabelDate(versionDetails.Version, versionDetails.VersionFormat), string.Empty, false, false, false);
            // The label is an HTML fragment: a download icon, the bold restore date, then a drive
            // icon followed by the location description.
            var restoreDateSpan = new StringBuilder("<div class='text-dark-gray text-slim text-semibold'>");
            restoreDateSpan.Append("<i class='fa fa-download'></i>");
            restoreDateSpan.Append(" <span class='text-bold'>" + restoreDate + "</span>");
            var locationIconClass = "fa-hdd-o";
            // Only the location description is HTML-encoded here; the date string is inserted
            // exactly as the formatter returns it.
            var locationDetails = " on" + " <i class='fa " + locationIconClass + "'></i> " + WebUtility.HtmlEncode(backupLocation.Description);
            restoreDateSpan.Append(" <span class='text-sm'>" + locationDetails + "</span></div>");
            versionDetailsBrief.Label = restoreDateSpan.ToString();

            return versionDetailsBrief;
        }

        public static List<VersionDetailsBrief> VersionDetails(List<VersionDetails> versionDetails, BackupLocation backupLocation)
        {
            // A null list makes Select throw; an empty list yields an empty list.
            return versionDetails.Select(versionDetail => VersionDetails(versionDetail, backupLocation)).ToList();
        }

        public static DateTime HandleBackupVersionLabelDate(DateTime dateTime, BackupVersionFormat versionFormat)
        {
            switch (versionFormat)
            {
                case BackupVersionFormat.UtcWithInternalTimeFormat:
                    return dateTime;
                case BackupVersionFormat.LocalTimeWithInternalTimeFormat:
                    // ToLocalTime leaves a value whose Kind is already Local unchanged and treats
                    // an Unspecified Kind as UTC.
                    return dateTime.ToLocalTime();
                default:
                    // Unrecognised formats fall through to the unchanged value, the same as the
                    // UTC format.
                    return dateTime;
            }
        }
    }
}
