/*
 * Serializable reply saying whether a refs notification should be shown, plus a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ExchangeRefsNotifyResult
    {
        [DataMember] public bool ShowRefsNotification { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
