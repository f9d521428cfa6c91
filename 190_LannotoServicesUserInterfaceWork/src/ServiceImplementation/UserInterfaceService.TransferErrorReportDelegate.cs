/*
 * Declares a private delegate type in UserInterfaceService that takes an AsyncOperation and
 * returns a TransferCompletedSerializable.
 */
using System.ComponentModel;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Services.UserInterface.Interface;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        private delegate TransferCompletedSerializable TransferErrorReportDelegate(AsyncOperation async);
    }
}
