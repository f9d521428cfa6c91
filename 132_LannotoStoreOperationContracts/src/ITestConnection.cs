/*
 * Contract with a single call that checks a connection.
 */
namespace Lannoto.Store.Operation.Contracts
{
    public interface ITestConnection
    {
        void TestConnection();
    }
}
