/*
 * Checks three mappings from offsite server data to the management console's data.
 * ErrorNotificationMapper turns a list of messages into a summary label counting errors and
 * warnings. ToCmcBackupLocationBrief converts the location type and path and keeps the password
 * only for a network share. ToAosCmcNewFolderResult keeps the refusal reasons and turns a created
 * folder into Success.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.OffsiteServer.CmcLink.Mappers;
using Xunit;
using AosBackupLocationBrief = Lannoto.Contracts.OffsiteServer.Service.Data.Dto.BackupLocationBrief;
using AosCreateNewFolderResult = Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums.CreateNewFolderResult;
using AosLocationType = Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType;
using CmcBackupLocationType = WelleRix.Contracts.Dto.Enums.Common.BackupLocationType;
using CmcCreateNewFolderResult = WelleRix.Contracts.Dto.Enums.Common.CreateNewFolderResult;

namespace HostProviders.Tests
{
    /// <summary>
    /// What the offsite server reports to the management console (140).
    /// </summary>
    public class CmcLinkTests
    {
        [Fact]
        public void JobSummaryCountsErrorsAndWarnings()
        {
            // Two errors and one warning with empty item lists. The label uses the plural for two
            // and the singular for one.
            var messages = new List<ErrorMessage>
            {
                new ErrorMessage { Severity = ErrorMessageSeverity.Error, Items = new List<ErrorMessageItem>() },
                new ErrorMessage { Severity = ErrorMessageSeverity.Warning, Items = new List<ErrorMessageItem>() },
                new ErrorMessage { Severity = ErrorMessageSeverity.Error, Items = new List<ErrorMessageItem>() }
            };

            var brief = ErrorNotificationMapper.Map(messages, new BlankLogProvider());

            Assert.Equal("2 Errors and 1 Warning", brief.SummaryLabel);
        }

        [Fact]
        public void ShareLocationIsSentWithItsCredentialsAndOthersWithoutPassword()
        {
            // A share's UncPath becomes the console's LocationPath, and its credentials are sent
            // along with it.
            var share = new AosBackupLocationBrief
            {
                LocationType = AosLocationType.UncNetworkShare, UncPath = @"\\nas\backups", Username = "backup", Password = "secret"
            }.ToCmcBackupLocationBrief();
            // Although it is given the same user name and password, a local drive is still sent
            // without the password.
            var drive = new AosBackupLocationBrief
            {
                LocationType = AosLocationType.LocalDrive, LocationPath = @"D:\Backups", Username = "backup", Password = "secret"
            }.ToCmcBackupLocationBrief();

            Assert.Equal(CmcBackupLocationType.UncShare, share.LocationType);
            Assert.Equal(@"\\nas\backups", share.LocationPath);
            Assert.Equal("secret", share.Password);
            Assert.Equal(CmcBackupLocationType.Local, drive.LocationType);
            Assert.Null(drive.Password);
        }

        [Fact]
        public void FolderRefusalsKeepTheirReasonAndEverythingElseIsSuccess()
        {
            // OsDrive and FolderAlreadyExists keep their names, and CreatedSuccessfully maps to
            // Success.
            Assert.Equal(CmcCreateNewFolderResult.OsDrive, AosCreateNewFolderResult.OsDrive.ToAosCmcNewFolderResult());
            Assert.Equal(CmcCreateNewFolderResult.FolderAlreadyExists, AosCreateNewFolderResult.FolderAlreadyExists.ToAosCmcNewFolderResult());
            Assert.Equal(CmcCreateNewFolderResult.Success, AosCreateNewFolderResult.CreatedSuccessfully.ToAosCmcNewFolderResult());
        }
    }
}
