// ReSharper disable once CheckNamespace
namespace WelleRix.Sdk.Contracts.Interfaces.SocketReplies.Baas
{
    /// <summary>
    /// Combined reply surface for an offsite server: every reply of the base interfaces, including
    /// the generic failure reply of ICmcReplies.
    /// </summary>
    public interface ISocketReplies : IBackupLocationReplies, ICmcReplies, IDriveManagementReplies, ISettingsReplies
    {
    }
}
