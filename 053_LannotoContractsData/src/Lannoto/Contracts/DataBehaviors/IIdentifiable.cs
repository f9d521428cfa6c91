/*
 * Declares a contract for objects that carry a readable and writable string identifier.
 */
namespace Lannoto.Contracts.DataBehaviors
{
    public interface IIdentifiable
    {
        string ID { get; set; }
    }
}
