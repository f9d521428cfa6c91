/*
 * Declares a private nested delegate type that takes an AsyncOperation and returns a serializable
 * transfer-completion result.
 */
using System.ComponentModel;
using Lannoto.UI.Service.Interface;

namespace Lannoto.UI.Service
{
	public partial class UserInterfaceService : IUserInterfaceService
	{
        delegate Lannoto.Contracts.Data.ErrorReport.TransferCompletedSerializable TransferErrorReportDelegate(AsyncOperation async);
    }
}
