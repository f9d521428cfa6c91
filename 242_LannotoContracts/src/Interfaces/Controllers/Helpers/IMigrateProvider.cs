namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    /// <summary>
    /// Provider for migrate operations; it declares no members of its own.
    /// </summary>
    public interface IMigrateProvider
    {
    }
}
