namespace Lannoto.EndPointBackup.Manager.UnitTests
{
    /// <summary>
    /// The base of the manager's test classes; its callers take nothing from it.
    /// </summary>
    public abstract class TestBase
    {
    }
}
