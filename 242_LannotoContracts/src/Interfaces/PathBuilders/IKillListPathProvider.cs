/*
 * Maps a realm id, and for one path also an rdfNo, to kill-list folder and file paths.
 */
namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    public interface IKillListPathProvider
    {
        string GetRealmKillListFolderPath(string realmId);
        string GetRealmKillListPath(string realmId);
        string GetRealmRdfKillListPath(string realmId, int rdfNo);
    }
}
