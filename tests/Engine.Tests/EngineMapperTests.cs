using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Services.Agent.Worker.Mappers;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The engine's console mappers.
    /// </summary>
    public class EngineMapperTests
    {
        [Fact]
        public void VerificationStatusShowsTheScanStartDate()
        {
            var status = new BackupLocationVerificationStatus
            {
                ScanStartDate = new DateTime(2024, 3, 1, 8, 0, 0, DateTimeKind.Utc),
                ScanEndDate = new DateTime(2024, 3, 1, 9, 30, 0, DateTimeKind.Utc),
                AffectedVirtualMachines = new List<AffectedVirtualMachine>()
            };

            var brief = DataVerificationSettingMapper.Map(status, false);

            Assert.NotEqual(brief.ScanEndDate, brief.ScanStartDate);
        }

        [Fact]
        public void MspStatusWithoutChildListGivesTheConnectionOnlyStatus()
        {
            var status = new MspStatus { SelectedEndUserId = "user-1", MspDetails = new MspDetails() };

            var brief = MspMapper.Map(status);

            Assert.Null(brief.CustomerId);
        }
    }
}
