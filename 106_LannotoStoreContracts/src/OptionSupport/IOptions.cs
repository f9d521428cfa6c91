namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Marks a set of options that the options loader reads from the options store and saves back.
    /// </summary>
    public interface IOptions
    {
    }
}
