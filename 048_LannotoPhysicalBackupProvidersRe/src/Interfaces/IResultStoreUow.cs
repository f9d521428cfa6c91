/*
 * Unit of work for the result store, adding the Results repository.
 */
namespace Lannoto.PhysicalBackup.Providers.ResultStore.Interfaces {
	using Lannoto.Common.Database.Contract.Interface;

	public interface IResultStoreUow:IBaseUow
	{
		IResults Results { get; }
	}
}
