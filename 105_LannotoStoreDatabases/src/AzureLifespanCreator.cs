/*
 * Factory that hands LifespanCreator a LifespanAzureDatabase, the cloud variant of the lifespan
 * store.
 */
using Lannoto.Store.Databases;

namespace Lannoto.Store.Databases
{
    public class AzureLifespanCreator : LifespanCreator
    {
        public override BaseLifespanDatabase ConstructLifespanDatabase(string lifespanPath)
        {
            return new LifespanAzureDatabase(lifespanPath);
        }
    }
}
