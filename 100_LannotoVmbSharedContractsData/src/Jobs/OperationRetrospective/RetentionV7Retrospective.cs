namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
    /// <summary>
    /// For use with new (v7) retention process
    /// </summary>
    public class RetentionV7Retrospective : BaseOperationRetrospective
    {
    }
}
