#region Using_Directives

using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Base.Utilities.Queues;

#endregion

namespace Lannoto.Providers.V6DT.Pipes
{
    /// <summary>
    ///     Class FilesToOpenList.
    /// </summary>
    internal class FilesToOpenList
    {
        /// <summary>
        ///     Gets or sets the source.
        /// </summary>
        /// <value>The source.</value>
        public string Source;

        /// <summary>
        ///     The destination
        /// </summary>
        public string Destination;
    }

	/// <summary>
	///     Class PipeDescriptor. This class is used to indiciate the properties of the pipe.
	/// </summary>
	internal class PipeDescriptor
	{
		/// <summary>
		/// The unique identifier type of the pipe.
		/// </summary>
		public PipeProperties.PipeType PipeType { get; set; }

		/// <summary>
		/// The filter list - a list of types of filters that form this pipe.
		/// </summary>
		public List<Type> FilterTypes { get; set; }

        /// <summary>
        ///     Gets or sets the progress max.
        /// </summary>
        /// <value>The progress max.</value>
        public long ProgressMax { get; set; }

		/// <summary>
		///     Gets or sets the previous progress.
		/// </summary>
		/// <value>The previous progress.</value>
		public long PreviousProgress { get; set; }

        /// <summary>
        ///     Gets or sets the progress filter.
        /// </summary>
        /// <value>The progress filter.</value>
        public int ProgressFilter { get; set; }

		public bool ProgressTheoreticalBytes { get; set; }

        /// <summary>
        /// An internal object containing the options for each stream object open.
        /// </summary>
        internal StreamOptions StreamOptions = new StreamOptions();

        // these internal control variables are used to communicate between the pipe and worker functions
        internal AutoResetEvent SignalDoneOrError = new AutoResetEvent(false);
        /// <summary>
        /// Both events are auto-reset, so each Set is seen once by Run's poll and one resume
        /// request triggers one resume pass. Pipe closes and clears both when a run finishes.
        /// </summary>
        internal AutoResetEvent SignalResume = new AutoResetEvent(false);
        internal List<BlockingQueue<byte[]>> SplitterQueues = new List<BlockingQueue<byte[]>>();

        public TimeSpan PipeDuration { get; internal set; }

	    internal FilesToOpenList FilesToOpen = new FilesToOpenList();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pipeType">Pipe type.</param>
        public PipeDescriptor( PipeProperties.PipeType pipeType )
        {
            PipeType = pipeType;
            // Order matters. Index 0 is the first filter, which Pipe checks for receiver, reader
            // and file-level-restore types. The last filter supplies resume offsets and restored
            // blocks. ProgressFilter indexes into this list.
            FilterTypes = new List<Type>();
        }

        /// <summary>
        /// Builds a multi-line debug dump and never throws; on failure it falls back to the message
        /// and the default type name.
        /// </summary>
        public override string ToString()
        {
            string debug = "";

            try
            {
                // Filters are numbered from 1 in the dump.
                int idx = 1;

                debug += "--- PIPE: " + PipeType + " ---\r\n";
                debug += "Filters: " + FilterTypes.Count + "\r\n";
                foreach( Type type in FilterTypes )
                    debug += idx++ + ": " + type + "\r\n";

                debug += "Progress Max = " + ProgressMax + "\r\n";
                debug += "Progress Filter = " + ProgressFilter + "\r\n";

                debug += "Progress Theoretical = " + ProgressTheoreticalBytes + "\r\n";

                debug += "Duration = " + PipeDuration + "\r\n";

                debug += "Read Reset = " + StreamOptions.ReadReset + "\r\n";
                debug += "Network Write Retries = " + StreamOptions.NetworkWriteRetries + "\r\n";
                debug += "Write Through = " + StreamOptions.WriteThrough + "\r\n";
                debug += "Periodical Write Flush = " + StreamOptions.PeriodicalFlushOnNewFile + "\r\n\r\n";

                debug += "FilesToOpen.Source = " + FilesToOpen.Source + "\r\n";
                debug += "FilesToOpen.Destination = " + FilesToOpen.Destination + "\r\n";
            }
            catch ( Exception e )
            {
                // Reached, for example, if StreamOptions or FilesToOpen has been set to null.
                debug += "\r\nCannot convert Pipe Descriptor to string: " + e.Message + " \r\n" + base.ToString();
            }

            return debug;
        }
	}
}
