using Lannoto.Contracts.Interfaces.DataTransfer;
using AltDt = Lannoto.Providers.V6DT.Databases;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.V6DT
{
    public class CbtChangesProvider : ICbtChangesProvider
    {
        private AltDt.Delta cbtDeltaDatabase;

        public void CreateDatabase(string path, ILogProvider logProvider)
        {
            cbtDeltaDatabase = new AltDt.Delta(path, logProvider);
            cbtDeltaDatabase.Open(false);
        }

        public void AddCbtChange(long offset, int length, bool upsert = false)
        {
            // Without CreateDatabase there is no database, so changes are dropped without any
            // error.
            if (cbtDeltaDatabase == null)
            {
                return;
            }

            if (upsert)
            {
                var entry = cbtDeltaDatabase.GetEntryForOffset(offset);
                // An OrigLength of -1 is treated as no change recorded at this offset, so the code
                // falls through and writes a new row.
                if (entry.OrigLength != -1)
                {
                    cbtDeltaDatabase.Update(offset, length);
                    return;
                }
            }

            // Only the original region is known here, so both treated fields are written as 0.
            cbtDeltaDatabase.Write(offset, 0, length, 0);
        }

        public void CloseCbtChanges()
        {
            if (cbtDeltaDatabase == null)
            {
                return;
            }

            cbtDeltaDatabase.Dispose();
        }

        /// <summary>
        /// This will reorder the entries in the oldDb and write them to the newDb
        /// </summary>
        /// <param name="logProvider">provider for the logfile</param>
        /// <param name="oldDb">path to the delta db which has unordered entries</param>
        /// <param name="newDb">path to the db that will have all the entries ordered by offset</param>
        public void ReorderChangesHyperVCbt(string oldDb, string newDb, ILogProvider logProvider)
        {
            using (var hyperVbDelta = new AltDt.Delta(oldDb, logProvider))
            using (var hyperVbDeltaReordered = new AltDt.Delta(newDb, logProvider))
            {
                hyperVbDelta.Open(true);
                hyperVbDeltaReordered.Open(false);

                // Entries are written in the order LoopDeltaReorder yields them, and that order is
                // what the new database ends up holding.
                foreach (AltDt.Descriptors.Table.DeltaEntry deltaEntry in hyperVbDelta.LoopDeltaReorder())
                {
                    hyperVbDeltaReordered.Write(deltaEntry.OrigOffset, deltaEntry.TreatedOffset, deltaEntry.OrigLength, deltaEntry.TreatedLength);
                }
            }
        }
    }
}
