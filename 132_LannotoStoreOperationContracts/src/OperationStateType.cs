/*
 * Outcome of an operation: success, server or local failure, or an abort by either side.
 */
namespace Lannoto.Store.Operation.Contracts
{
    public enum OperationStateType
    {
        NoFailure = 0,
        ServerFailure = 1,
        LocalFailure = 2,
        ServerAbort = 3,
        ClientAbort = 4
    }
}
