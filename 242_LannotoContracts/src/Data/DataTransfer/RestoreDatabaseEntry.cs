namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// One version's row of a restore database: the sizes of its full and change files, plain and
    /// treated, and how the data was treated.
    /// </summary>
    public class RestoreDatabaseEntry
    {
        public string TimeStamp { get; set; }

        public long SizeFullPlain { get; set; }

        public long SizeFullTreated { get; set; }

        public long SizeChangesPlain { get; set; }

        public long SizeChangesTreated { get; set; }

        public long SizeDeltaFilePlain { get; set; }

        public long SizeDeltaFileTreated { get; set; }

        public long SizeActiveAreas { get; set; }

        public Treatment.TreatmentType TreatmentType { get; set; }

        public int FullFileAvailable { get; set; }

        public int DeltaReset { get; set; }
    }
}
