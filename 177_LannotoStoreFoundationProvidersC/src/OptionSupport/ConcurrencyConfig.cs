/*
 * Holds a degree of parallelism and a buffer degree of parallelism, applied to the operations,
 * storage media and S3 location types it lists, and serializes as a data contract. The enum arrays
 * are skipped by the serializer and round-trip through private string arrays of enum names that
 * are parsed case-insensitively on read. Matches treats a null filter array as matching any value.
 * Initialize and Validate override BaseOptions hooks, setting a default degree of 4 and checking
 * the ranges 1 to 200 and 1 to 300.
 */
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Foundation.Providers.Common.OptionSupport
{
    /// <summary>
    /// Serialization of ranges using BaseOptions.OptionsValidator is not supported
    /// Guideline: https://msdn.microsoft.com/en-us/library/ms733043%28v=vs.110%29.aspx
    /// </summary>
    [DataContract]
    public class ConcurrencyConfig : BaseOptions, IConcurrencyConfig
    {
        /// <summary>
        /// Zero, the field's default, means no explicit buffer value, so BufferDegreeOfParallelism
        /// derives one from DegreeOfParallelism.
        /// </summary>
        [IgnoreDataMember]
        private int _bufferDegreeOfParallelism;

        /// <summary>
        /// A null array in any of these three filters matches every value in Matches; the arrays
        /// are serialized only through the string properties below.
        /// </summary>
        [IgnoreDataMember]
        public SessionType[] Operations;

        [IgnoreDataMember]
        public StorageMedium[] Locations;

        [IgnoreDataMember]
        public S3BackupLocationType[] S3Types;

        // Declared before Default, so it is assigned when Default is built.
        private static readonly SessionType[] DefaultOperations =
        {
            SessionType.FatMilestone,
            SessionType.Interim
        };

        /// <summary>
        /// Degree 4, buffer 4 * 3 / 2 = 6, the FatMilestone and Interim operations, every
        /// StorageMedium value, and S3Types left null so any S3 type matches.
        /// </summary>
        [IgnoreDataMember]
        public static readonly IConcurrencyConfig Default = new ConcurrencyConfig(DefaultDegreeOfParallelism, ((StorageMedium[])(typeof(StorageMedium)).GetEnumValues()));

        private const int DefaultDegreeOfParallelism = 4;

        public const int MaxDegreeOfParallelism = 200;

        public const int MaxBufferDegreeOfParallelism = 300;

        [DataMember]
        public int DegreeOfParallelism { get; set; }

        /// <summary>
        /// Returns the stored value unless it is zero, then DegreeOfParallelism * 3 / 2 with
        /// integer division, e.g. 5 gives 7; setting 0 restores the derived value. Serialization
        /// reads the getter, so a derived value is written out as a number.
        /// </summary>
        [DataMember]
        public int BufferDegreeOfParallelism
        {
            get
            {
                return _bufferDegreeOfParallelism == 0
                    ? DegreeOfParallelism * 3 / 2
                    : _bufferDegreeOfParallelism;
            }
            set => _bufferDegreeOfParallelism = value;
        }

        /// <summary>
        /// Serialized under the name Operations as enum names; on read each entry is parsed
        /// case-insensitively and one that cannot be parsed is logged as a warning. A null list
        /// leaves Operations null, which matches every operation.
        /// </summary>
        [DataMember(Name = nameof(Operations))]
        private string[] OperationsInternal
        {
            get => Operations?.Select(op => op.ToString()).ToArray();
            set
            {
                SessionType[] operations = null;
                if (value != null)
                {
                    operations = new SessionType[value.Length];
                    for (var i = 0; i < value.Length; i++)
                    {
                        if (System.Enum.TryParse(value[i], true, out SessionType operation))
                        {
                            operations[i] = operation;
                        }
                        else
                        {
                            Tracer.Warn("The following operation entry could not be parsed", value[i], this);
                        }
                    }
                }
                Operations = operations?.ToArray();
            }
        }

        /// <summary>
        /// Same round trip for Locations, serialized under the name Locations.
        /// </summary>
        [DataMember(Name = nameof(Locations))]
        private string[] LocationsInternal
        {
            get => Locations?.Select(medium => medium.ToString()).ToArray();
            set
            {
                StorageMedium[] locations = null;
                if (value != null)
                {
                    locations = new StorageMedium[value.Length];
                    for (var i = 0; i < value.Length; i++)
                    {
                        if (System.Enum.TryParse(value[i], true, out StorageMedium location))
                        {
                            locations[i] = location;
                        }
                        else
                        {
                            Tracer.Warn("The following location entry could not be parsed", value[i], this);
                        }
                    }
                }
                Locations = locations?.ToArray();
            }
        }

        /// <summary>
        /// Same round trip for S3Types; neither constructor sets S3Types, so it stays null unless
        /// it is deserialized or assigned.
        /// </summary>
        [DataMember(Name = nameof(S3Types))]
        private string[] S3TypesInternal
        {
            get => S3Types?.Select(s3Type => s3Type.ToString()).ToArray();
            set
            {
                S3BackupLocationType[] s3Types = null;
                if (value != null)
                {
                    s3Types = new S3BackupLocationType[value.Length];
                    for (var i = 0; i < value.Length; i++)
                    {
                        if (System.Enum.TryParse(value[i], true, out S3BackupLocationType s3Type))
                        {
                            s3Types[i] = s3Type;
                        }
                        else
                        {
                            Tracer.Warn("The following s3 type entry could not be parsed", value[i], this);
                        }
                    }
                }
                S3Types = s3Types;
            }
        }

        /// <summary>
        /// S3Types is left null here and so matches any S3 type; a bufferDegreeOfParallelism of 0
        /// keeps the buffer derived from DegreeOfParallelism.
        /// </summary>
        public ConcurrencyConfig(
            int degreeOfParallelism,
            int bufferDegreeOfParallelism,
            SessionType[] operations,
            StorageMedium[] locations)
        {
            DegreeOfParallelism = degreeOfParallelism;
            BufferDegreeOfParallelism = bufferDegreeOfParallelism;
            Operations = operations;
            Locations = locations;
        }

        /// <see cref="BaseOptions.Initialize"/>
        protected override void Initialize()
        {
            base.Initialize();

            // Only the degree is reset, to 4; with the buffer backing field at zero,
            // BufferDegreeOfParallelism then reads as 6.
            DegreeOfParallelism = DefaultDegreeOfParallelism;
        }

        /// <see cref="BaseOptions.Validate"/>
        protected override void Validate()
        {
            // When no buffer value is stored, the check sees the derived one: degree 200 gives 200
            // * 3 / 2 = 300, exactly MaxBufferDegreeOfParallelism, and degree 0 fails both checks.
            CheckBetweenInclusive(DegreeOfParallelism, 1, MaxDegreeOfParallelism, $"{nameof(DegreeOfParallelism)}");
            CheckBetweenInclusive(BufferDegreeOfParallelism, 1, MaxBufferDegreeOfParallelism, $"{nameof(BufferDegreeOfParallelism)}");
        }

        /// <summary>
        /// Passes the buffer explicitly as degree * 3 / 2, so degree 4 stores 6, and shares the
        /// DefaultOperations array instance. Calling it with no locations gives an empty array, not
        /// null, so that config matches no storage medium.
        /// </summary>
        public ConcurrencyConfig(
            int degreeOfParallelism,
            params StorageMedium[] locations)
            : this(degreeOfParallelism, degreeOfParallelism * 3 / 2, DefaultOperations, locations)
        {
        }

        /// <summary>
        /// A null filter matches anything; a non-null one must contain the value. With Operations
        /// {FatMilestone, Interim} and the other two filters null, any call with Interim returns
        /// true whatever the medium or S3 type.
        /// </summary>
        public bool Matches(SessionType operationType, StorageMedium storageMedium, S3BackupLocationType type)
        {
            bool shouldConcurrencyConfigBeApplied = (Operations == null || Operations.Contains(operationType)) &&
                                                    (Locations == null || Locations.Contains(storageMedium)) &&
                                                    (S3Types == null || S3Types.Contains(type));
            return shouldConcurrencyConfigBeApplied;
        }
    }
}
