/*
 * Restore parameters plus the offsite server details to restore from.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Controllers
{
	using Lannoto.Store.Contracts;

	public class OffsiteRestoreParameters : RestoreParameters
	{
		public AosServerDetails AosServerDetails { get; set; }
	}
}
