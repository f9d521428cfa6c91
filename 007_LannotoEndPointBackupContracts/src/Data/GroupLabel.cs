/*
 * Plain data holder for a named group label within an entity.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class GroupLabel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string EntityId { get; set; }
    }
}
