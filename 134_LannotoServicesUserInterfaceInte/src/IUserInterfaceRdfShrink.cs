/*
 * Offers a GET that starts an Rdf shrink for one backup location, with both arguments bound from
 * the query string, as in ?backupLocationId=x&isPrimary=true.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceRdfShrink
    {
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse StartRdfShrink(string backupLocationId, bool isPrimary);
    }
}
