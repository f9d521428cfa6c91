using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Services.Server.Operations
{
    /// <summary>
    /// Parameters an operation starts with; the operation renders them into its own trace
    /// properties.
    /// </summary>
    public interface IOperationParameters : IRenderableAsProperties
    {
    }
}
