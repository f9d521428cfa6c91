/*
 * Describes one entity in full for the public API, extending BaseBrief with its parent, path,
 * identity, locale, counts of managed items, related collections and service flags. Several
 * lookups come in pairs: a code or id string beside an optional expanded object, as with
 * EntityTypeCode and EntityType, AvatarId and Avatar, CurrencyCode and Currency, and LanguageId
 * and Language. This type does not keep either half of a pair in step with the other. [Required]
 * marks the members that validation checks; on strings it rejects null, empty and whitespace-only
 * text, while on bools it is always met.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.VellaRel;
using WelleRix.Contracts.Dto.PublicApi.Configuration;
using WelleRix.Contracts.Dto.PublicApi.Billing;
using WelleRix.Contracts.Dto.PublicApi.Avatar;
using WelleRix.Contracts.Dto.PublicApi.Contact;
using WelleRix.Contracts.Dto.PublicApi.Entity;
using WelleRix.Contracts.Dto.Enums.Common;
using System.ComponentModel.DataAnnotations;
using WelleRix.Contracts.Dto.PublicApi.Endpoint;

namespace WelleRix.Contracts.Dto.PublicApi.Entity
{
    [DataContract]
    public class EntityBrief : BaseBrief
    {
        /// <summary>
        /// The three parent members are flat copies, and nothing here checks that they match the
        /// entity named by ParentEntityId.
        /// </summary>
        [DataMember]
        public string ParentEntityId { get; set; }
        [DataMember]
        public string ParentDisplayName { get; set; }
        [DataMember]
        public string ParentPrimaryAccountEmail { get; set; }
        /// <summary>
        /// A plain list of strings; this type enforces no order, and the list may be null or empty.
        /// </summary>
        [DataMember]
        public List<string> EntityPath { get; set; }
        /// <summary>
        /// Required, while the EntityType object beside it is optional and may be null.
        /// </summary>
        [DataMember, Required]
        public string EntityTypeCode { get; set; }
        [DataMember]
        public EntityTypeBrief EntityType { get; set; }
        [DataMember]
        public string ExternalId { get; set; }
        [DataMember]
        public string AvatarId { get; set; }
        [DataMember]
        public AvatarBrief Avatar { get; set; }
        [DataMember, Required]
        public string Name { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string DefaultContactEmail { get; set; }
        [DataMember]
        public string CountryCode { get; set; }
        [DataMember]
        public string VatNumber { get; set; }
        /// <summary>
        /// CurrencyCode is required while Currency is optional, so a brief passes validation with
        /// only the code set and Currency null.
        /// </summary>
        [DataMember, Required]
        public string CurrencyCode { get; set; }
        [DataMember]
        public CurrencyBrief Currency { get; set; }
        [DataMember, Required]
        public string LanguageId { get; set; }
        [DataMember]
        public LanguageBrief Language { get; set; }
        [DataMember]
        public string Timezone { get; set; }
        [DataMember]
        public string WindowsTimezoneId { get; set; }
        [DataMember]
        public string WindowsTimezoneDisplayName { get; set; }
        /// <summary>
        /// Both required bools are met by false, because a bool always has a value.
        /// </summary>
        [DataMember, Required]
        public bool Approved { get; set; }
        [DataMember, Required]
        public bool HasPortalAccess { get; set; }
        /// <summary>
        /// The counts below are plain ints that default to 0, so an unfilled count reads the same
        /// as a real zero.
        /// </summary>
        [DataMember]
        public int MspCount { get; set; }
        [DataMember]
        public int CustomerCount { get; set; }
        [DataMember]
        public int AgentCount { get; set; }
        [DataMember]
        public int PhysicalServerCount { get; set; }
        [DataMember]
        public int HostCount { get; set; }
        [DataMember]
        public int VirtualMachineCount { get; set; }
        [DataMember]
        public int ManagedAosAccountCount { get; set; }
        [DataMember]
        public int Office365DomainCount { get; set; }
        [DataMember]
        public int EndpointCount { get; set; }
        /// <summary>
        /// These collection members stay null, not empty, unless the producer assigns them.
        /// </summary>
        [DataMember]
        public List<ContactBrief> Contacts { get; set; }
        [DataMember]
        public List<SubscriptionServiceBrief> SubscriptionServices { get; set; }
        [DataMember]
        public List<EntityServiceBrief> EntityServices { get; set; }
        [DataMember]
        public List<CloudApp> ActivatedApps { get; set; }
        [DataMember]
        public List<CloudApplicationSectionBrief> CloudApplicationSectionBriefs { get; set; }
        [DataMember]
        public bool Active { get; set; }
        [DataMember]
        public EndpointAgentAccessKeyBrief EndpointAgentAccessKeyBrief { get; set; }
        [DataMember]
        public List<CloudApp> CustomerConfiguredApps { get; set; }
        [DataMember]
        public bool DefaultEndpointCustomer { get; set; }
        [DataMember]
        public bool LegacyEndpointCustomer { get; set; }
        [DataMember]
        public bool TeamsBetaEnrolled { get; set; }
        /// <summary>
        /// Nullable enums, so a null is sent when no data centre or region is set.
        /// </summary>
        [DataMember]
        public DataCentre? DataCentre { get; set; }
        [DataMember]
        public DataCentreRegion? DataCentreRegion { get; set; }
        [DataMember]
        public bool VellaRelSelfServiced { get; set; }
        /// <summary>
        /// Nested brief that carries the trial dates, status and limits shown in
        /// CustomerSubscriptionBrief.
        /// </summary>
        [DataMember]
        public CustomerSubscriptionBrief CustomerSubscription { get; set; }
        [DataMember]
        public bool LiveChatDisabled { get; set; }
        [DataMember]
        public bool IsWeldara { get; set; }
        /// <summary>
        /// Filled alongside IsWeldara, which is shown only by name here.
        /// </summary>
        [DataMember]
        public VellarelWeldaraLogoDetailsBrief VellarelWeldaraLogoDetails { get; set; }
    }
}
