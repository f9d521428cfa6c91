// Stand-in for the vSphere API binding (Vim25Service): a reference to a managed object on the host.
namespace Vim25Api
{
    [System.Serializable]
    public class ManagedObjectReference
    {
        public string type { get; set; }
        public string Value { get; set; }
    }
}
