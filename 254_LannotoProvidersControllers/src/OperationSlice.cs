/*
 * Describes one slice of a job's operation: its job, numeric ID, label, result and warning flag,
 * which RenderTo writes into a property dictionary for tracing.
 */
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Common.Tracing.Formatters;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

// ReSharper disable once CheckNamespace
namespace Lannoto.Providers.Controllers
{
    public class OperationSlice : IOperationSlice, IRenderableAsProperties
    {
        public Job Job { get; private set; }
        public uint Id { get; private set; }
        public string ShortLabel { get; private set; }

        public bool HasWarnings { get; set; }

        public BaseResult SliceResult { get; set; }

        /// <summary>
        /// A new slice starts as InProgress unless a result is given.
        /// </summary>
        public OperationSlice(Job job, uint id, string shortLabel, BaseResult result = BaseResult.InProgress)
        {
            Job = job;
            Id = id;
            ShortLabel = shortLabel;
            SliceResult = result;
        }

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            // Existing keys are overwritten. Job must be non-null here, because its ID is read
            // directly.
            props["Job.ID"] = Job.ID;
            props["Id"] = Id;
            props["ShortLabel"] = ShortLabel;
            props["SliceResult"] = SliceResult;
            props["HasWarnings"] = HasWarnings;
        }
    }
}
