namespace Lannoto.Contracts.Interfaces.ConfigBackup
{
    /// <summary>
    /// State that the steps of one config backup or restore share; each step casts it to the
    /// parameters type it works with.
    /// </summary>
    public interface IConfigBackupTaskParams
    {
    }
}
