/*
 * Names one column to sort by and whether the order is ascending.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class ColumnSorting
    {
        public bool SortAsc { get; set; }
        public string ColumnName { get; set; }
    }
}
