/*
 * Describes an instance by its label, version and connection details, all settable.
 */
namespace Lannoto.Contracts.Dto
{
    public interface ICmcInstance
    {
        string Label { get; set; }
        string Version { get; set; }
        CmcConnectionBrief ConnectionDetails { get; set; }
    }
}
