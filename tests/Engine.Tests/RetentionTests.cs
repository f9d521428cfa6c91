using Lannoto.Contracts.Data.Config;
using Lannoto.Services.Agent.Worker.Mappers;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The retention list (BackupRetentionController) maps each stored policy; a policy that never
    /// deletes has a label without a unit.
    /// </summary>
    public class RetentionTests
    {
        [Fact]
        public void APolicyThatNeverDeletesIsMappedWithoutAUnit()
        {
            var brief = RetentionMapper.Map(new RetentionPolicy { Id = "p", RetentionDays = 0, IsPrimary = true });

            Assert.Equal(brief.RetentionLabel, brief.RetentionDuration);
            Assert.Null(brief.RetentionExtension);
        }

        [Fact]
        public void APolicyOfTwoWeeksIsSplitIntoNumberAndUnit()
        {
            var brief = RetentionMapper.Map(new RetentionPolicy { Id = "p", RetentionDays = 14 });

            Assert.Equal("2", brief.RetentionDuration);
            Assert.False(string.IsNullOrEmpty(brief.RetentionExtension));
        }
    }
}
