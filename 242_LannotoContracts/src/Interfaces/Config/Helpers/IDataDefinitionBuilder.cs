/*
 * Declares two parameterless steps: creating config data and updating it.
 */
namespace Lannoto.Contracts.Interfaces.Config.Helpers
{
	public interface IDataDefinitionBuilder
	{
		void CreateConfigData();

		void UpdateConfigData();
	}
}
