/*
 * Empty retrospective deriving from the shared contracts' base retrospective class.
 */
namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective {
    public class RdfOptimizationRetrospective : Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective.BaseOperationRetrospective {

    }
}
