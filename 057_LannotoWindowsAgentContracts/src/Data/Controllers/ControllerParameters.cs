/*
 * Empty common base, so controllers can take any parameter subtype through one type.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Controllers
{
	public class ControllerParameters
	{
	}
}
