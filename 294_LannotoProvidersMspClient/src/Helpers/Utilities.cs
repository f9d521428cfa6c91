/*
 * Turns backup location objects into display text: a short name and a longer description, each
 * chosen by LocationType and then by a cast to the matching subclass. A location type with no
 * case, or an object whose cast fails, gives an empty string. Cloud descriptions come from
 * localized UI resources in the current culture. An extension method converts a restore point's
 * UTC version time into the time zone recorded with it.
 */
using System;
using System.Globalization;
using System.Linq;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.InstructionResponses;

namespace Lannoto.Providers.MspClient.Helpers
{
    public static class Utilities
    {
        /// <summary>
        /// A static settable value shared by every caller in the process.
        /// </summary>
        public static string ProductName { get; set; }
        
        /// <summary>
        /// Example: a local drive with an empty DeviceId uses LastUsedDeviceId, then adds the
        /// volume name and the host label when present, giving "Drive E: (Backups) on Host1". A
        /// network location gives its share root, a server location its address, and an S3 location
        /// its bucket name.
        /// </summary>
        public static string FormatBackupLocationName(BackupLocation backupLocation)
        {
            var returnedString = string.Empty;
            switch (backupLocation.LocationType)
            {
                case LocationType.LocalDrive:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null)
                    {
                        returnedString = string.Format("Drive {0}",
                            string.IsNullOrEmpty(localBackupLocation.DeviceId)
                                ? localBackupLocation.LastUsedDeviceId
                                : localBackupLocation.DeviceId);
                        if (!string.IsNullOrEmpty(localBackupLocation.VolumeName))
                        {
                            returnedString += string.Format(" ({0})", localBackupLocation.VolumeName);
                        }

                        if (localBackupLocation.ConnectedToHost != null)
                        {
                            returnedString += string.Format(" on {0}", localBackupLocation.ConnectedToHost.HostLabel);
                        }
                    }
                    break;
                case LocationType.Network:
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    if (networkBackupLocation != null)
                    {
                        // Finds the fourth backslash, so \\server\share\folder gives
                        // \\server\share. A path such as \\server\share, which has only three
                        // backslashes, is the name as it stands.
                        var shareChar = networkBackupLocation.UncPath.Select((c, i) => new {c, i}).Where(x => x.c == '\\').Skip(3).FirstOrDefault();
                        // shareChar is null when the path has fewer than four backslashes, and the
                        // index then becomes -1.
                        var index = shareChar?.i ?? -1;
                        if (index > -1)
                        {
                            returnedString = networkBackupLocation.UncPath.Substring(0, index);
                        }
                        else
                        {
                            returnedString = networkBackupLocation.UncPath;
                        }
                    }
                    break;
                case LocationType.LannotoDestination:
                    var lannotoServerLocation = backupLocation as ServerBackupLocation;
                    if (lannotoServerLocation != null)
                    {
                        returnedString = lannotoServerLocation.ServerAddress;
                    }
                    break;
                case LocationType.S3:
                    var s3Location = backupLocation as S3BackupLocation;
                    if (s3Location != null)
                    {
                        returnedString = s3Location.BucketName;
                    }
                    break;
            }

            return returnedString;
        }

        public static string FormatBackupLocationDescription(BackupLocation backupLocation)
        {
            var returnedString = string.Empty;
            switch (backupLocation.LocationType)
            {
                case LocationType.LocalDrive:
                    var localBackupLocation = backupLocation as LocalBackupLocation;
                    if (localBackupLocation != null)
                    {
                        // Uses the local location's own ToString override for the full
                        // description.
                        returnedString = localBackupLocation.ToString();
                    }
                    break;
                case LocationType.Network:
                    var networkBackupLocation = backupLocation as NetworkBackupLocation;
                    if (networkBackupLocation != null)
                    {
                        returnedString = networkBackupLocation.UncPath;
                    }
                    break;
                case LocationType.LannotoDestination:
                    var lannotoServerLocation = backupLocation as ServerBackupLocation;
                    if (lannotoServerLocation != null)
                    {
                        returnedString = lannotoServerLocation.ServerAddress;
                        // The port is appended only when it is above zero, and it is written in
                        // the invariant culture so its digits are not localized. Address srv with
                        // port 9000 gives srv:9000, while port 0 leaves srv alone.
                        if (lannotoServerLocation.ControlPort > 0)
                        {
                            returnedString += string.Format(":{0}", lannotoServerLocation.ControlPort.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    break;
                case LocationType.AzureDatacenter:
                    // The Azure case needs no cast, because its text does not depend on any field
                    // of the location.
                    returnedString =
                        UiStrings.ResourceManager.GetString("str_Azure_location_description",
                            CultureInfo.CurrentCulture);
                    break;
                case LocationType.S3:
                    var s3Location = backupLocation as S3BackupLocation;
                    if (s3Location != null)
                    {
                        // An S3 subtype without a case here leaves the description empty.
                        switch (s3Location.S3Type)
                        {
                            case S3BackupLocationType.AmazonS3:
                                returnedString =
                                    UiStrings.ResourceManager.GetString("str_Aws_location_description",
                                        CultureInfo.CurrentCulture);
                                break;
                            case S3BackupLocationType.Wasabi:
                                returnedString =
                                    UiStrings.ResourceManager.GetString("str_Wasabi_location_description",
                                        CultureInfo.CurrentCulture);
                                break;
                            case S3BackupLocationType.BackBlaze:
                                returnedString =
                                    UiStrings.ResourceManager.GetString("str_Backblaze_location_description",
                                        CultureInfo.CurrentCulture);
                                break;
                            case S3BackupLocationType.ImpossibleCloud:
                                returnedString =
                                    UiStrings.ResourceManager.GetString("str_ImpossibleCloud_location_description",
                                        CultureInfo.CurrentCulture);
                                break;
                        }
                    }
                    break;
            }

            return returnedString;
        }

        public static DateTime FormatRestorableDataVersionDetails(this RestorableDataVersionDetails versionDetail)
        {
            // TimezoneId must be a system time zone id, or FindSystemTimeZoneById throws. Version
            // is read as a UTC time, and despite its name the method returns a DateTime, not a
            // string.
            var tzInfo = TimeZoneInfo.FindSystemTimeZoneById(versionDetail.TimezoneId);
            return TimeZoneInfo.ConvertTimeFromUtc(versionDetail.Version, tzInfo);
        }
    }
}
