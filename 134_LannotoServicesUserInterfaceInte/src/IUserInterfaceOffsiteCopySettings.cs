/*
 * Reads the offsite copy settings with a GET and turns multiple offsite copies on or off with a
 * POST, both returning JSON.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceOffsiteCopySettings
    {
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetOffsiteCopySettings();

        /// <summary>
        /// With the default Bare body style, the POST body is just the JSON literal true or false,
        /// not an object.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse SetMultipleOffsiteCopiesEnabled(bool multipleOffsiteCopiesEnabled);
    }
}
