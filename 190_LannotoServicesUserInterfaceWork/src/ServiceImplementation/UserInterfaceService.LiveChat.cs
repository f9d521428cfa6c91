/*
 * Turns an integer edition value from the UI into live-chat information from the support provider,
 * returned as mapped JSON, or as code 400 if anything throws.
 */
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        public SimpleResponse RetrieveLiveChatStatus(int licenseValue)
        {
            try
            {
                // An integer cast to an enum is not range-checked, so a value with no named member
                // still reaches the support provider unchanged.
                var vmbLicenseKeyEdition = (Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition)licenseValue;

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(LiveChatMapper.Map(providerFactory.SupportProvider.RetrieveLiveChatInformation(vmbLicenseKeyEdition))));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_400", Contracts.Data.Services.ServiceReturnResult.OperationFailed, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }
    }
}
