namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList
{
    /// <summary>
    /// A kill list reached through the dedup service; get one from IKillListServiceFactory and
    /// hand it back through Release.
    /// </summary>
    public interface IKillListService : IKillListManager
    {
    }
}
