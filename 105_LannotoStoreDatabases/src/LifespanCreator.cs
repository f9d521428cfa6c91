/*
 * Base for factories: a subclass picks the concrete lifespan database, and this class creates an
 * empty database file with it.
 */
using System.IO;

namespace Lannoto.Store.Databases
{
    public abstract class LifespanCreator
    {
        public abstract BaseLifespanDatabase ConstructLifespanDatabase(string lifespanPath);

        /// <summary>
        /// FileMode.CreateNew makes creation fail if the file already exists. The database is
        /// released before the using block disposes it.
        /// </summary>
        public void CreateEmptyLifespanDatabase(string lifespanPath)
        {
            using (BaseLifespanDatabase db = ConstructLifespanDatabase(lifespanPath))
            {
                db.Open(FileMode.CreateNew);
                db.Release();
            }
        }
    }
}
