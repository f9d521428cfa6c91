/*
 * Declares a covariant progress interface whose text output is chosen by a Formats value.
 */
namespace Lannoto.Common.Utils.Progressing
{
    public enum Formats
    {
        Quantity,
        ByteQuantity,
    }
    public interface IActivityProgress<out TActivity>
    {
        TActivity Activity { get; }
        string ToString(Formats format);
    }
}
