/*
 * Supplies the profile folder and options folder paths as strings.
 */
namespace Lannoto.Store.Contracts
{
    public interface IProfilePathProvider
    {
        string ProfileFolder { get; }
        string OptionsFolder { get; }
    }
}
