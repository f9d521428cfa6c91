/*
 * Tests three parts of building an error report. ProfileFolderBuilder picks out the old log
 * archives in a folder. HostErrorReportInterceptorManager lets a registered interceptor collect a
 * host and reports whether one did. ErrorReportProvider merges segment zips into one package with
 * a checksum. Each test runs in its own temporary folder, which is created in the constructor and
 * deleted with its contents in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Castle.DynamicProxy;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ErrorReport;
using Lannoto.Providers.ErrorReport.HostHandling;
using Lannoto.Providers.ErrorReport.ProfileFolders;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Xunit;

namespace MspClient.Tests
{
    /// <summary>
    /// The rules an error report rests on: which log archives it leaves out, which hosts are
    /// collected without an agent, and how segments become the package the user sends.
    /// </summary>
    public class ErrorReportTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test class instance keeps tests from sharing files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "msp-errorreport-" + Guid.NewGuid().ToString("N"));

        public ErrorReportTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Writes text to name in the test folder and returns the full path.
        /// </summary>
        private string File(string name, string text)
        {
            string path = Path.Combine(folder, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void OnlyLogArchivesFromBeforeTheNewestArchivesMonthAreLeftOut()
        {
            // The newest archive is from March 2024, so both March 2024 files are kept.
            File("Agent_2024-03-07_10-00-00.zip", "");
            File("Agent_2024-03-01_09-30-00.zip", "");
            File("Agent_2024-02-28_23-59-59.zip", "");
            // Same month as the newest but a year earlier, so it is left out too.
            File("Agent_2023-03-15_08-00-00.zip", "");
            // The prefix differs from "Agent_", so this file is not considered.
            File("Other_2020-01-01_00-00-00.zip", "");
            // Month 13 does not parse as a date, and the file is not in the excluded list.
            File("Agent_2024-13-01_00-00-00.zip", "");

            // Sorted, because the assertion does not depend on the order the method returns.
            var excluded = ProfileFolderBuilder.ExcludeLogArchiveZipFiles("Agent_", folder).Select(Path.GetFileName).OrderBy(x => x).ToList();

            Assert.Equal(new List<string> { "Agent_2023-03-15_08-00-00.zip", "Agent_2024-02-28_23-59-59.zip" }, excluded);
        }

        /// <summary>
        /// A fake interceptor that claims one host type, counts its Collect calls, and either
        /// throws or reports its Name as the single produced file.
        /// </summary>
        private class Interceptor : IHostErrorReportInterceptor
        {
            public string Name;
            public HostType Supported;
            public bool Throws;
            public int Calls;

            public bool Supports(HostBase host) => host.HostType == Supported;

            public void Collect(HostBase host, IReportSettings reportSettings, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider, CancellationToken cancellationToken, out string[] producedReportFilePaths)
            {
                Calls++;
                if (Throws)
                {
                    // Throwing leaves the out parameter unassigned, which C# allows on a throw
                    // path.
                    throw new IOException("host unreachable");
                }

                producedReportFilePaths = new[] { Name };
            }
        }

        [Fact]
        public void HostIsCollectedByTheFirstInterceptorThatSupportsIt()
        {
            var manager = new HostErrorReportInterceptorManager();
            var first = new Interceptor { Name = "first", Supported = HostType.Proxmox };
            var second = new Interceptor { Name = "second", Supported = HostType.Proxmox };
            manager.Register(first);
            // Both interceptors support Proxmox; they are registered in this order.
            manager.Register(second);

            bool handled = manager.TryHandleHost(new HostBase { HostType = HostType.Proxmox }, new ReportSettings(), null, null, CancellationToken.None, out var files);
            bool other = manager.TryHandleHost(new HostBase { HostType = HostType.HyperV }, new ReportSettings(), null, null, CancellationToken.None, out var none);

            Assert.True(handled);
            Assert.Equal(new[] { "first" }, files);
            // The second interceptor is never called once the first has handled the host.
            Assert.Equal(0, second.Calls);
            Assert.False(other);
            // With no interceptor for HyperV, the manager returns false and a null file list.
            Assert.Null(none);
        }

        [Fact]
        public void FailingCollectionLeavesTheHostToItsAgent()
        {
            var manager = new HostErrorReportInterceptorManager();
            manager.Register(new Interceptor { Supported = HostType.Proxmox, Throws = true });

            // The IOException does not escape TryHandleHost; it comes back as false with null
            // files.
            bool handled = manager.TryHandleHost(new HostBase { HostType = HostType.Proxmox }, new ReportSettings(), null, null, CancellationToken.None, out var files);

            Assert.False(handled);
            Assert.Null(files);
        }

        /// <summary>
        /// Answers every IProfileFolderProvider getter with the test folder joined to the property
        /// name. For example, get_ErrorReportFolderMerged gives folder/ErrorReportFolderMerged.
        /// </summary>
        private class Folders : IInterceptor
        {
            private readonly string root;

            public Folders(string root) => this.root = root;

            public void Intercept(IInvocation invocation) => invocation.ReturnValue = Path.Combine(root, invocation.Method.Name.Replace("get_", ""));
        }

        [Fact]
        public void SegmentsArePackedIntoOnePackageWithItsChecksum()
        {
            var profile = new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IProfileFolderProvider>(new Folders(folder));
            // Only the profile folder provider is supplied; the two other dependencies are null.
            var provider = new ErrorReportProvider(null, profile, null);
            string agentSegment = File("AGENT.zip", "agent segment");
            string hostSegment = File("host1.zip", "host segment");

            var package = provider.MergeReportSegments("user@example.test", new List<string> { agentSegment, hostSegment });

            Assert.Equal(ReportStatus.Succeeded, package.Status);
            // Directory holds the path of the package zip, created under the merged-report folder.
            Assert.StartsWith(Path.Combine(folder, "ErrorReportFolderMerged"), package.Directory);
            using (var zip = ZipFile.OpenRead(package.Directory))
            {
                // Each segment is stored as an entry named after its file name.
                Assert.Equal(new[] { "AGENT.zip", "host1.zip" }, zip.Entries.Select(e => e.FullName).OrderBy(x => x).ToArray());
                using (var reader = new StreamReader(zip.GetEntry("host1.zip").Open()))
                {
                    Assert.Equal("host segment", reader.ReadToEnd());
                }
            }

            // The stored checksum must equal FileHelper.GenerateChecksum computed over the
            // finished package file.
            Assert.Equal(Lannoto.Providers.ErrorReport.Helpers.FileHelper.GenerateChecksum(package.Directory), package.Checksum);
        }
    }
}
