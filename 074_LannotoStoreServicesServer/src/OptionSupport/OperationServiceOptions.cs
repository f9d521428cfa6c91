/*
 * Term options for the operation service that add Clock_Leeway (default 50 s) and
 * RestrictPerCallMaxWait (default 30 s). Each must validate to at least one second, alongside the
 * inherited idle-term checks.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Store.Services.Server.OptionSupport
{
    [DataContract]
    public sealed class OperationServiceOptions : TermServiceOptions, IOperationServiceOptions
    {
        [DataMember]
        public TimeSpan Clock_Leeway { get; set; }
        
        [DataMember]
        public TimeSpan RestrictPerCallMaxWait { get; set; }

        protected override void Initialize()
        {
            base.Initialize();
            Clock_Leeway = TimeSpan.FromSeconds(50);
            RestrictPerCallMaxWait = TimeSpan.FromSeconds(30);
        }

        protected override void Validate()
        {
            base.Validate();
            CheckGreaterThanOrEqual(Clock_Leeway, TimeSpan.FromSeconds(1), nameof(Clock_Leeway));
            CheckGreaterThanOrEqual(RestrictPerCallMaxWait, TimeSpan.FromSeconds(1), nameof(RestrictPerCallMaxWait));
        }
    }
}
