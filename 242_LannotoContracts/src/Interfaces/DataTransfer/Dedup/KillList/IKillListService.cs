namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList
{
    /// <summary>
    /// A kill list reached through the dedup service; get one from IKillListServiceFactory and
    /// hand it back through Release. It is started, saved and stopped like the dedup service.
    /// </summary>
    public interface IKillListService : IKillListManager, IDedupServiceBasic
    {
    }
}
