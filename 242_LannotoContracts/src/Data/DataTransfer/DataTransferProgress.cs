namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// Progress of one file transfer: the phase it is in and how far through it (Current of Total).
    /// </summary>
    public class DataTransferProgress
    {
        public long Current { get; set; }

        public long Total { get; set; }

        public DataTransferPhase Phase { get; set; }

        public DataTransferPhaseType PhaseType { get; set; }

        /// <summary>
        /// Names the file being transferred; empty when the transfer has no id.
        /// </summary>
        public string Identifier { get; set; }

        /// <summary>
        /// The phase with this name, as the other side of a transfer reports it; a name this side
        /// does not know reads as the first phase.
        /// </summary>
        public static DataTransferPhase GetPhaseFromString(string phase)
        {
            DataTransferPhase result;
            return System.Enum.TryParse(phase, true, out result) ? result : default(DataTransferPhase);
        }
    }
}
