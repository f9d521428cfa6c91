/*
 * Values combine bitwise: All (3) is Network (1) plus Local (2), stored as a ushort.
 */
namespace Lannoto.Contracts.Data.DataTransfer.Dedup
{
    public enum WriteThroughSetting : ushort
    {
        None = 0,
        Network = 1,
        Local = 2,
        All = 3
    }
}
