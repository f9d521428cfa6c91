/*
 * Marks any type that exposes a settable string ID.
 */
namespace Lannoto.Vmb.SharedContracts.DataBehaviors
{
    public interface IIdentifiable
    {
        string ID { get; set; }
    }
}
