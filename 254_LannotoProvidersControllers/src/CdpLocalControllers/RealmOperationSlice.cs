/*
 * A job slice keyed by a realm Guid that also writes that Guid under "RealmId" when rendering its
 * properties.
 */
using System;
using System.Collections.Generic;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    public sealed class RealmOperationSlice : OperationSlice
    {
        public readonly Guid RealmId;

        /// <summary>
        /// "N" formats the Guid as 32 hex digits without hyphens, so 1234abcd-0000-… passes
        /// "1234abcd" to the base.
        /// </summary>
        public RealmOperationSlice(Job job, uint id, Guid realmId, BaseResult result = BaseResult.Skipped) :
            base(job, id, realmId.ToString("N").Substring(0, 8), result)
        {
            RealmId = realmId;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["RealmId"] = RealmId;
        }
    }
}
