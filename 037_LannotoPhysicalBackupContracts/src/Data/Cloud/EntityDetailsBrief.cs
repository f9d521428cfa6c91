/*
 * Identifies one entity by its type code, id, name and display name.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud
{
    public class EntityDetailsBrief
    {
        public string EntityTypeCode { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
