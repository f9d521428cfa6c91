// Stand-in for the vSphere API binding (Vim25Service): the fault sent when a login is refused.
namespace Vim25Api
{
    [System.Serializable]
    public class InvalidLogin : VimFault
    {
    }
}
