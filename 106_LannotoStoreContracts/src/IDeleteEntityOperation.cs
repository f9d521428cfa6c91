/*
 * Single-call entity deletion contract reporting its outcome as a GroundLayerOperationStatus.
 */
namespace Lannoto.Store.Contracts
{
    public interface IDeleteEntityOperation
    {
        GroundLayerOperationStatus DeleteEntity();
    }
}
