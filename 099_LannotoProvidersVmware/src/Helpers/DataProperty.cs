/*
 * Pairs a property name with an untyped value.
 */
namespace Lannoto.Providers.Vmware.Helpers
{
    public class DataProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
