/*
 * Factory that hands LifespanCreator a LifespanDatabase, the folder variant of the lifespan store.
 */
using Lannoto.Store.Databases;

namespace Lannoto.Store.Databases
{
    public class FolderLifespanCreator : LifespanCreator
    {
        public override BaseLifespanDatabase ConstructLifespanDatabase(string lifespanPath)
        {
            return new LifespanDatabase(lifespanPath);
        }
    }
}
