/*
 * Carries one policy's name with two lists of site entries, one for this month and one overdue,
 * for an email template to render.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.EmailTemplatePayloads
{
    [Serializable]
    [DataContract]
    public class AuditReportPayload
    {
        [DataMember]
        public string PolicyName { get; set; }
        [DataMember]
        public List<SiteDetailsPayload> ThisMonth { get; set; }
        [DataMember]
        public List<SiteDetailsPayload> Overdue { get; set; }
    }
}
