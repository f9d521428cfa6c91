/*
 * Carries one column name and whether to sort it ascending.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class ColumnSorting
	{
		public bool SortAsc { get; set; }

		public string ColumnName { get; set; }
	}
}
