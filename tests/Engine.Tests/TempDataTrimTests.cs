using System;
using System.IO;
using System.Linq;
using Lannoto.Providers.PathBuilders;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// A backup trims its temporary transfer folder by size (254 BaseOperationController), always
    /// keeping the newest folders it is told to skip.
    /// </summary>
    public class TempDataTrimTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "engine-tests-trim-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void TrimOverTheLimitKeepsTheThreeNewestOfFiveFolders()
        {
            for (var i = 0; i < 5; i++)
            {
                var sub = Directory.CreateDirectory(Path.Combine(folder, "t" + i)).FullName;
                File.WriteAllBytes(Path.Combine(sub, "data"), new byte[1024]);
                Directory.SetLastWriteTime(sub, DateTime.Now.AddDays(i - 10));
            }

            new RotationManager().TrimTempDataBySize(folder, 0, skipLatest: 3, deleteOlderThanDays: 0);

            Assert.Equal(new[] { "t2", "t3", "t4" }, Directory.GetDirectories(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }
    }
}
