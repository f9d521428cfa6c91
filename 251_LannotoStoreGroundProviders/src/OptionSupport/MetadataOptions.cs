/*
 * Serializable options for metadata database timeouts. Both default to twelve hours, and each is
 * accepted only if it is above zero and no more than thirty days.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
    [DataContract]
    public class MetadataOptions : BaseOptions, IMetadataOptions
    {
        /// <summary>
        /// DataMember makes each timeout part of the serialized contract.
        /// </summary>
        [DataMember]
        public TimeSpan DbQueryTimeout { get; set; }
        [DataMember]
        public TimeSpan DbCloseTimeout { get; set; }
        

        protected override void Initialize()
        {
            base.Initialize();
            DbQueryTimeout = TimeSpan.FromHours(12);
            DbCloseTimeout = TimeSpan.FromHours(12);
        }
        
        protected override void Validate()
        {
            base.Validate();
            // Zero fails, and so does anything over thirty days, while exactly thirty days passes;
            // for example, TimeSpan.FromDays(31) is rejected.
            CheckGreaterThan(this.DbQueryTimeout, TimeSpan.Zero, "DbQueryTimeout");
            CheckLessThanOrEqual(this.DbQueryTimeout, TimeSpan.FromDays(30), "DbQueryTimeout");
            
            CheckGreaterThan(this.DbCloseTimeout, TimeSpan.Zero, "DbCloseTimeout");
            CheckLessThanOrEqual(this.DbCloseTimeout, TimeSpan.FromDays(30), "DbCloseTimeout");
        }
    }
}
