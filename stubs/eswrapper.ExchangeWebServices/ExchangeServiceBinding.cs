// Stand-in for the Exchange Web Services bindings (eswrapper.ExchangeWebServices): the SOAP client
// of an Exchange server's /ews/Exchange.asmx, with the operations the mail store reader calls.
namespace eswrapper.ExchangeWebServices
{
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "ExchangeServiceBinding", Namespace = Ns.Messages)]
    [XmlInclude(typeof(BaseFolderIdType))]
    [XmlInclude(typeof(BaseItemIdType))]
    public partial class ExchangeServiceBinding : SoapHttpClientProtocol
    {
        /// <summary>
        /// The generated EWS proxy has further SOAP header fields, such as the mailbox culture and
        /// the time zone context. This stub declares only these three, so no other header is sent
        /// with a request.
        /// </summary>
        public ExchangeImpersonationType ExchangeImpersonation;
        public RequestServerVersion RequestServerVersionValue;
        public ServerVersionInfo ServerVersionInfoValue;

        private const string Action = "http://schemas.microsoft.com/exchange/services/2006/messages/";

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "FindFolder", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("FindFolderResponse", Namespace = Ns.Messages)]
        public FindFolderResponseType FindFolder([XmlElement(Namespace = Ns.Messages)] FindFolderType FindFolder1)
        {
            return (FindFolderResponseType)Invoke("FindFolder", new object[] { FindFolder1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "FindItem", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("FindItemResponse", Namespace = Ns.Messages)]
        public FindItemResponseType FindItem([XmlElement(Namespace = Ns.Messages)] FindItemType FindItem1)
        {
            return (FindItemResponseType)Invoke("FindItem", new object[] { FindItem1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "GetFolder", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("GetFolderResponse", Namespace = Ns.Messages)]
        public GetFolderResponseType GetFolder([XmlElement(Namespace = Ns.Messages)] GetFolderType GetFolder1)
        {
            return (GetFolderResponseType)Invoke("GetFolder", new object[] { GetFolder1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "GetItem", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("GetItemResponse", Namespace = Ns.Messages)]
        public GetItemResponseType GetItem([XmlElement(Namespace = Ns.Messages)] GetItemType GetItem1)
        {
            return (GetItemResponseType)Invoke("GetItem", new object[] { GetItem1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "GetAttachment", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("GetAttachmentResponse", Namespace = Ns.Messages)]
        public GetAttachmentResponseType GetAttachment([XmlElement(Namespace = Ns.Messages)] GetAttachmentType GetAttachment1)
        {
            return (GetAttachmentResponseType)Invoke("GetAttachment", new object[] { GetAttachment1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "CreateItem", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("CreateItemResponse", Namespace = Ns.Messages)]
        public CreateItemResponseType CreateItem([XmlElement(Namespace = Ns.Messages)] CreateItemType CreateItem1)
        {
            return (CreateItemResponseType)Invoke("CreateItem", new object[] { CreateItem1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "CreateAttachment", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("CreateAttachmentResponse", Namespace = Ns.Messages)]
        public CreateAttachmentResponseType CreateAttachment([XmlElement(Namespace = Ns.Messages)] CreateAttachmentType CreateAttachment1)
        {
            return (CreateAttachmentResponseType)Invoke("CreateAttachment", new object[] { CreateAttachment1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "MoveItem", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("MoveItemResponse", Namespace = Ns.Messages)]
        public MoveItemResponseType MoveItem([XmlElement(Namespace = Ns.Messages)] MoveItemType MoveItem1)
        {
            return (MoveItemResponseType)Invoke("MoveItem", new object[] { MoveItem1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "CopyItem", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("CopyItemResponse", Namespace = Ns.Messages)]
        public CopyItemResponseType CopyItem([XmlElement(Namespace = Ns.Messages)] CopyItemType CopyItem1)
        {
            return (CopyItemResponseType)Invoke("CopyItem", new object[] { CopyItem1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "DeleteItem", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("DeleteItemResponse", Namespace = Ns.Messages)]
        public DeleteItemResponseType DeleteItem([XmlElement(Namespace = Ns.Messages)] DeleteItemType DeleteItem1)
        {
            return (DeleteItemResponseType)Invoke("DeleteItem", new object[] { DeleteItem1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "CreateFolder", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("CreateFolderResponse", Namespace = Ns.Messages)]
        public CreateFolderResponseType CreateFolder([XmlElement(Namespace = Ns.Messages)] CreateFolderType CreateFolder1)
        {
            return (CreateFolderResponseType)Invoke("CreateFolder", new object[] { CreateFolder1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "CopyFolder", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("CopyFolderResponse", Namespace = Ns.Messages)]
        public CopyFolderResponseType CopyFolder([XmlElement(Namespace = Ns.Messages)] CopyFolderType CopyFolder1)
        {
            return (CopyFolderResponseType)Invoke("CopyFolder", new object[] { CopyFolder1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "DeleteFolder", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("DeleteFolderResponse", Namespace = Ns.Messages)]
        public DeleteFolderResponseType DeleteFolder([XmlElement(Namespace = Ns.Messages)] DeleteFolderType DeleteFolder1)
        {
            return (DeleteFolderResponseType)Invoke("DeleteFolder", new object[] { DeleteFolder1 })[0];
        }

        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapHeader("ServerVersionInfoValue", Direction = SoapHeaderDirection.Out)]
        [SoapDocumentMethod(Action + "UpdateFolder", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("UpdateFolderResponse", Namespace = Ns.Messages)]
        public UpdateFolderResponseType UpdateFolder([XmlElement(Namespace = Ns.Messages)] UpdateFolderType UpdateFolder1)
        {
            return (UpdateFolderResponseType)Invoke("UpdateFolder", new object[] { UpdateFolder1 })[0];
        }
    }

    internal static class Ns
    {
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    }
}
