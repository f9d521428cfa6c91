/*
 * Three outcomes numbered zero to two; the other five names alias Successful or Failed.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Results
{
    public enum Outcome
    {
        Successful = 0,
        Warning = 1,
        Failed = 2,
        Success = Successful,
        Failure = Failed,
        SUCCESS = Successful,
        Ok = Successful,
        Error = Failed
    }
}
