/*
 * Exposes individual QMP commands as extension methods on QmpSession. Each command comes in two
 * forms. The plain form goes through ExecuteSuccessfully and throws QmpException on an error
 * reply. The Try form goes through Execute and returns the reply for the caller to inspect. Both
 * forms still throw on transport or parsing failures, such as end of stream or a line that cannot
 * be categorized. The query methods send no argument and deserialize the success payload into
 * model types.
 */
using System.Threading;
using Lannoto.Providers.Proxmox.Model.Qmp;

namespace Lannoto.Providers.Proxmox.Apis.QmpSupport
{
    public static class QmpSessionExtensions
    {
        /// <summary>
        /// The reply is discarded; reaching the end means success, because ExecuteSuccessfully
        /// throws otherwise.
        /// </summary>
        public static void BlockCommit(this QmpSession qmp, BlockCommitInfo arg, CancellationToken cancellation)
            => qmp.ExecuteSuccessfully(new Command("block-commit", arg, null, false), cancellation);
        /// <summary>
        /// Rewraps the reply through the copy constructor; callers check IsSuccess or IsError on
        /// the result.
        /// </summary>
        public static Reply TryBlockCommit(this QmpSession qmp, BlockCommitInfo arg, CancellationToken cancellation)
            => new Reply(qmp.Execute(new Command("block-commit", arg, null, false), cancellation));

        public static void BlockdevBackup(this QmpSession qmp, BlockdevBackup arg, CancellationToken cancellation)
            => qmp.ExecuteSuccessfully(new Command("blockdev-backup", arg, null, false), cancellation);
        public static Reply TryBlockdevBackup(this QmpSession qmp, BlockdevBackup arg, CancellationToken cancellation)
            => new Reply(qmp.Execute(new Command("blockdev-backup", arg, null, false), cancellation));

        public static void BlockdevSnapshotSync(this QmpSession qmp, BlockdevSnapshotSync arg, CancellationToken cancellation)
            => qmp.ExecuteSuccessfully(new Command("blockdev-snapshot-sync", arg, null, false), cancellation);
        public static Reply TryBlockdevSnapshotSync(this QmpSession qmp, BlockdevSnapshotSync arg, CancellationToken cancellation)
            => new Reply(qmp.Execute(new Command("blockdev-snapshot-sync", arg, null, false), cancellation));

        public static void BlockDirtyBitmapAdd(this QmpSession qmp, BlockDirtyBitmapAdd arg, CancellationToken cancellation)
            => qmp.ExecuteSuccessfully(new Command("block-dirty-bitmap-add", arg, null, false), cancellation);
        public static Reply TryBlockDirtyBitmapAdd(this QmpSession qmp, BlockDirtyBitmapAdd arg, CancellationToken cancellation)
            => new Reply(qmp.Execute(new Command("block-dirty-bitmap-add", arg, null, false), cancellation));

        public static void BlockDirtyBitmapRemove(this QmpSession qmp, BlockDirtyBitmap arg, CancellationToken cancellation)
            => qmp.ExecuteSuccessfully(new Command("block-dirty-bitmap-remove", arg, null, false), cancellation);
        public static Reply TryBlockDirtyBitmapRemove(this QmpSession qmp, BlockDirtyBitmap arg, CancellationToken cancellation)
            => new Reply(qmp.Execute(new Command("block-dirty-bitmap-remove", arg, null, false), cancellation));

        /// <summary>
        /// QmpSession's constructor calls this with a null argument, so every constructed session
        /// is already past capability negotiation.
        /// </summary>
        public static void Qmp_capabilities(this QmpSession qmp, QMPCapabilities arg, CancellationToken cancellation)
            => qmp.ExecuteSuccessfully(new Command("qmp_capabilities", arg, null, false), cancellation);
        public static Reply TryQmp_capabilities(this QmpSession qmp, QMPCapabilities arg, CancellationToken cancellation)
            => new Reply(qmp.Execute(new Command("qmp_capabilities", arg, null, false), cancellation));

        /// <summary>
        /// ExecuteSuccessfully guarantees a success reply, so Return never takes its default branch
        /// here.
        /// </summary>
        public static BlockInfo[] QueryBlock(this QmpSession qmp, CancellationToken cancellation)
            => qmp.ExecuteSuccessfully(new Command("query-block", null, null, false), cancellation).Return<BlockInfo[]>();
        /// <summary>
        /// The typed reply exposes Return as BlockInfo[] when IsSuccess is true and as null
        /// otherwise.
        /// </summary>
        public static Reply<BlockInfo[]> TryQueryBlock(this QmpSession qmp, CancellationToken cancellation)
            => new Reply<BlockInfo[]>(qmp.Execute(new Command("query-block", null, null, false), cancellation));

        public static VersionInfo QueryVersion(this QmpSession qmp, CancellationToken cancellation)
            => qmp.ExecuteSuccessfully(new Command("query-version", null, null, false), cancellation).Return<VersionInfo>();
        public static Reply<VersionInfo> TryQueryVersion(this QmpSession qmp, CancellationToken cancellation)
            => new Reply<VersionInfo>(qmp.Execute(new Command("query-version", null, null, false), cancellation));
    }
}
