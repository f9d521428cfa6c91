using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Seeding
{
    /// <summary>
    /// This class has the progress info that Seeding related operations generate
    /// </summary>
    [DataContract]
    public sealed class SeedProgress
    {
        /// <summary>
        /// Enum that contains all the possible states that a Seed Task might have
        /// </summary>
        [DataContract]
        public enum SeedState
        {
            /// <summary>
            /// Seed Task was never started. Default value of Seed tasks that don't exist
            /// </summary>
            [EnumMember]
            NotStarted = 0,
            /// <summary>
            /// Seed Task is starting up
            /// </summary>
            [EnumMember]
            Initializing,
            /// <summary>
            /// Seed Task is Verifying any potential pre-requisites for a Seed Task that are required
            /// </summary>
            [EnumMember]
            Checking,
            /// <summary>
            /// Seed Task is Copying files to/from the Seeding Location.
            /// </summary>
            [EnumMember]
            Copying,
            /// <summary>
            /// Seed Task has finished copying and is doing final post-processing checks
            /// </summary>
            [EnumMember]
            Finalizing,
            /// <summary>
            /// Seed Task failed and is reverting the server back to the state it was prior to the beginning of the Seed Task
            /// </summary>
            [EnumMember]
            Reverting,
            /// <summary>
            /// Seed Task succeeded.
            /// </summary>
            [EnumMember]
            Successful,
            /// <summary>
            /// Seed task finished in an Error state.
            /// </summary>
            [EnumMember]
            Failed,
            /// <summary>
            /// Seed Task is currently being aborted. The final Aborted state is saved in [SeedTaskStatus]
            /// </summary>
            [EnumMember]
            Aborted
        };

        /// <summary>
        /// A fresh instance reports NotStarted with an empty Message, while ErrorMessage stays null
        /// until a caller sets it.
        /// </summary>
        public SeedProgress()
        {
            Message = "";
            State = SeedState.NotStarted;
        }
        /// <summary>
        /// Only the declared data members cross the wire, so adding a property without the
        /// DataMember attribute keeps it local to one side.
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public SeedState State { get; set; }

        /// <summary>
        /// CopyProgressCurrent is read against CopyProgressMaximum, for example 250 of 1000 means
        /// 25 percent; callers must treat a zero maximum as having no ratio.
        /// </summary>
        [DataMember]
        public long CopyProgressCurrent { get; set; }

        [DataMember]
        public long CopyProgressMaximum { get; set; }

        [DataMember]
        public long Files { get; set; }

        /// <summary>
        /// CurrentFile is read against Files in the same way, as a position out of a total count.
        /// </summary>
        [DataMember]
        public long CurrentFile { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
