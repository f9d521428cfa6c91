/*
 * Holds the store's tuning settings as settable properties and supplies processor-based defaults
 * for the two parallelism values. It rejects a retention count below two and writes the settings
 * into a name/value dictionary for display. Resolve fills in defaults and then validates, while
 * Validate only validates.
 */
using System;
using Lannoto.Common.Compression;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using System.Collections.Generic;

namespace Lannoto.Store.Ground.Providers
{
    public class ConfigurationProvider : IConfigurationProvider, IRenderableAsProperties
    {
        /// <summary>
        /// Capped at four, so 8 processors give 4 and 2 processors give 2.
        /// </summary>
        public static int DefaultDegreeOfParallelism = Math.Min(Environment.ProcessorCount,4);
    
        /// <summary>
        /// Static initializers run in textual order, so this field must stay below the field it
        /// reads. Integer division rounds down, so 4 gives 6 and 1 gives 1.
        /// </summary>
        public static int DefaultBufferDegreeOfParallelism = (DefaultDegreeOfParallelism * 3 / 2);

        #region Plugins Section
        public int BufferDegreeOfParallelism { get; set; }

        public int DegreeOfParallelism { get; set; }

        public TimeSpan FileLockShortTimeout { get; set; }

        public CompressionAlgorithm CompressionAlgorithm { get; set; }

        public TimeSpan FileLockLongTimeout { get; set; }

        public bool OverrideWriteRetries { get; set; }

        public bool OverrideWriteThrough { get; set; }

        public Int64 ExpandOnWriteStreamIncrement { get; set; }

        public Int64 ExpandOnWriteStreamMargin { get; set; }

        public Boolean LinkMasterAcceptExistingBlocks { get; set; }

        public Int64 RestoreExpandFileLimit { get; set; }
        #endregion

        public int MaxNumberOfTimestampedFilesToKeep { get; set; }
        public int MaximumCorruptedBlocks { get; set; }
        public long FreeSpaceMinHoleSize { get; set; }
        #region Validate & Resolve

        public static void ValidateSettings(IConfigurationProvider configProvider)
        {
            // Values 0 and 1, and any negative count, throw, so at least two timestamped files
            // must be kept.
            if (configProvider.MaxNumberOfTimestampedFilesToKeep < 2)
                throw new ArgumentException("MaxNumberOfTimestampedFilesToKeep must be greater than 1");
		}

        public static void PopulateDegreeofParallelismIfRequired(ConfigurationProvider configProvider)
        {

            // Only exactly zero counts as unset, and a negative value is kept as it is.
            if (configProvider.BufferDegreeOfParallelism == 0)
                configProvider.BufferDegreeOfParallelism = DefaultBufferDegreeOfParallelism;

            if (configProvider.DegreeOfParallelism == 0)
                configProvider.DegreeOfParallelism = DefaultDegreeOfParallelism;
        }
        public void Resolve()
        {
            // This changes the instance itself, so once both values are nonzero, calling it again
            // changes nothing.
            PopulateDegreeofParallelismIfRequired(this);
            ValidateSettings(this);
        }

        public void Validate()
        {
            ValidateSettings(this);
        }
        #endregion

        public void RenderTo(IDictionary<string, object> props)
        {
            // Each key is added with Add, so props must not already hold any of these names,
            // because a dictionary rejects a duplicate key on Add.
            props.Add("FileLockShortTimeout",FileLockShortTimeout);

            props.Add("DegreeOfParallelism", DegreeOfParallelism);
            props.Add("BufferDegreeOfParallelism", BufferDegreeOfParallelism);

            props.Add("CompressionAlgorithm", CompressionAlgorithm);
            props.Add("FileLockLongTimeout", FileLockLongTimeout);
            props.Add("OverrideWriteRetries", OverrideWriteRetries);
            props.Add("OverrideWriteThrough", OverrideWriteThrough);
            props.Add("ExpandOnWriteStreamIncrement", ExpandOnWriteStreamIncrement);
            props.Add("ExpandOnWriteStreamMargin", ExpandOnWriteStreamMargin);
            props.Add("LinkMasterAcceptExistingBlocks", LinkMasterAcceptExistingBlocks);
            props.Add("RestoreExpandFileLimit", RestoreExpandFileLimit);
            props.Add("MaximumCorruptedBlocks", MaximumCorruptedBlocks);
        }
    }
}
