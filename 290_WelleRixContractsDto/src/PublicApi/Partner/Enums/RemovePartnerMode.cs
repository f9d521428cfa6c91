/*
 * Four ways to remove a partner, numbered implicitly 0 to 3.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Partner.Enums
{
    public enum RemovePartnerMode
    {
        Reorder,
        Contained,
        Recursive,
        Unlink,
    }
}
