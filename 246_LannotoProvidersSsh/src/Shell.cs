/*
 * Provides shell helpers that build command lines and run them synchronously through the session's
 * ExecuteCommand. Paths and arguments are shell-quoted with the session's PathTransformation
 * before they are placed in the text. Test-style commands go through ExecuteBoolcommand, which
 * turns exit status 0 into true and 1 into false instead of treating 1 as a failure.
 * GetDirectoryInfo parses tab-separated stat output into StatDirectoryInfo, whose sizes are block
 * counts multiplied by the block size.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;

using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Providers.Ssh {

    public readonly ref struct Shell {
        public readonly ITraceSource Tracer;

        public readonly SshSession Ssh;

        public Shell(SshSession sshSession, ITraceSource tracer = null) {
            // Falls back to the current trace context's source when no tracer is passed.
            Tracer = tracer ?? TraceContext.Current.Source;

            Ssh = sshSession;
        }

        public SshCommandOutcome MkDir(string path, SshCommandProfile sshProfile, bool parents = false) {
            return Ssh.ExecuteCommand("mkdir " + (parents ? "--parents " : string.Empty) + SshSession.PathTransformation.Transform(path), sshProfile);
        }

        public SshCommandOutcome RemoveEverythingRecursively(string path, SshCommandProfile sshProfile) {
            return Ssh.ExecuteCommand("rm -Rf " + SshSession.PathTransformation.Transform(path), sshProfile);
        }

        public SshCommandOutcome Remove(string filePath, SshCommandProfile sshProfile, string rawParams = null) {
            // rawParams is inserted unquoted; when it is null the interpolation leaves it empty,
            // producing two spaces before the path.
            return Ssh.ExecuteCommand(FormattableString.Invariant($"rm {rawParams} {SshSession.PathTransformation.Transform(filePath)}"), sshProfile);
        }

        public bool ExecuteBoolcommand(string command, SshCommandProfile sshProfile) {
            // Outcome tracing and throwing are switched off because a false result, exit status
            // 1, is expected and is not a failure.
            var flags = sshProfile.CommandFlags & ~(SshCommandFlags.TraceOutcome | SshCommandFlags.ThrowIfUnsuccessful);
            // The with expression builds a copy, so the caller's profile keeps its flags for the
            // check further down.
            var outcome = Ssh.ExecuteCommand(command, sshProfile with { CommandFlags = flags });
            if (outcome.Command.ExitStatus == 0) {
                return true;
            }
            if (outcome.Command.ExitStatus == 1) {
                return false;
            }
            // Any other status, or none at all, throws only if the caller's own flags asked for
            // it. A custom classifier that counts that status as success still ends in false.
            if ((sshProfile.CommandFlags & SshCommandFlags.ThrowIfUnsuccessful) != 0) {
                outcome.ThrowIfUnsuccessful();
            }
            return false; // sensible default for Fail, Aborted and Unknown
        }

        public bool DirectoryExists(string path, SshCommandProfile sshProfile) {
            return ExecuteBoolcommand(SshSession.QuoteCommand("test -d {0}", path), sshProfile);
        }

        public bool FileExists(string path, SshCommandProfile sshProfile) {
            return ExecuteBoolcommand(SshSession.QuoteCommand("test -f {0}", path), sshProfile);
        }

        public StatDirectoryInfo GetDirectoryInfo(string directoryName, SshCommandProfile sshProfile) {
            // GNU stat -f reports the file system holding the path: block size, total blocks,
            // blocks available, free blocks and type name, separated by tabs.
            var res = Ssh.ExecuteCommand(SshSession.QuoteCommand("stat -f --print \"%S\\t%b\\t%a\\t%f\\t%T\" {0}", directoryName), sshProfile);
            // Output with fewer than five fields fails on the indexing, and a non-numeric field
            // makes long.Parse throw FormatException.
            var fields = res.Command.Result.Split('\t');
            return new StatDirectoryInfo(
                long.Parse(fields[0], CultureInfo.InvariantCulture),
                long.Parse(fields[1], CultureInfo.InvariantCulture),
                long.Parse(fields[2], CultureInfo.InvariantCulture),
                long.Parse(fields[3], CultureInfo.InvariantCulture),
                fields[4]
            );
        }

        [SuppressMessage("Usage", "CA2225:Operator overloads have named alternates")]
        public class StatDirectoryInfo : IRenderableAsProperties { // putting this in Shell means that type needs to be specified before introspection...

            public readonly long FundamentalBlockSize;
            public readonly long TotalBlocks;
            public readonly long AvailableBlocks;
            public readonly long FreeBlocks;
            public readonly string FileSystemType;

            public StatDirectoryInfo(long fundamentalBlockSize, long totalBlocks, long availableBlocks, long freeBlocks, string fileSystemType) {
                FundamentalBlockSize = fundamentalBlockSize;
                TotalBlocks = totalBlocks;
                AvailableBlocks = availableBlocks;
                FreeBlocks = freeBlocks;
                FileSystemType = fileSystemType;
            }

            /// <summary>
            /// Example: 1000 blocks of 4096 bytes gives 4,096,000.
            /// </summary>
            public long TotalSize => TotalBlocks * FundamentalBlockSize;
            public long AvailableSize => AvailableBlocks * FundamentalBlockSize;
            public long FreeSize => FreeBlocks * FundamentalBlockSize;

            public void RenderTo(System.Collections.Generic.IDictionary<string, object> props) {
                // Each size is written twice, as a 14-wide decimal byte count and in an 11-wide
                // byte-unit form that ByteQuantityFormatter turns into table output.
                props["TotalSize"] = ByteQuantityFormatter.ApplyTabular($"{TotalSize,14:D} {TotalSize,11:?iB}");
                props["AvailableSize"] = ByteQuantityFormatter.ApplyTabular($"{AvailableSize,14:D} {AvailableSize,11:?iB}");
                props["FreeSize"] = ByteQuantityFormatter.ApplyTabular($"{FreeSize,14:D} {FreeSize,11:?iB}");
                props["FileSystemType"] = FileSystemType;
                props["FundamentalBlockSize"] = FundamentalBlockSize;
            }
        }
    }
}
