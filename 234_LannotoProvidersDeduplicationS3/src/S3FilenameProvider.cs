/*
 * Translates between dedup store records and the object names they are stored under. GetFileName
 * turns a record's category and payload into a name that embeds an id or a UTC timestamp.
 * GetRecord works the other way for names listed from the lock folders, which carry a trailing
 * .lock, and rebuilds a record for the VM the caller supplies. The filter helpers return name
 * prefixes that S3RealmQueryProvider passes to object listings, and GetTimestamp parses the
 * timestamp format that the name builders write.
 */
namespace Lannoto.Providers.Deduplication.S3
{
    using System;
    using System.Text.RegularExpressions;

    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
    using Lannoto.Contracts.Deduplication.Stores.RecordBased;

    public static class S3FilenameProvider
    {
        /// <summary>
        /// Matches the lock-object names of mapping databases: Map, eight date digits, T, six time
        /// digits, Z, then .altdb.altc.lock. Group 1 is the timestamp, and only the Z offset is
        /// accepted, which is why the name builders demand UTC.
        /// </summary>
        private static readonly Regex MappingDbPattern =
            new Regex(@"^Map([0-9]{8}T[0-9]{6}Z)\.altdb\.altc\.lock$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches config lock names. Group 1 is the timestamp and group 2 is the config id after
        /// the underscore; the id needs at least three characters and no dot, so an id such as 1,
        /// or one containing a dot, does not match.
        /// </summary>
        private static readonly Regex VmConfigPattern = new Regex(
            @"^Cfg([0-9]{8}T[0-9]{6}Z)_([^\.]{3,})\.bin\.altc\.lock$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Each case casts the payload to the type its category carries, so a record whose payload
        /// has another type fails with InvalidCastException.
        /// </summary>
        public static string GetFileName(Record fileInfo)
        {
            switch (fileInfo.Category)
            {
                case Categories.Invalid:
                    throw new NotSupportedException($"File Category {fileInfo.Category} is not supported");
                case Categories.FreeSpaceDb:
                    IdPayload idp = (IdPayload)fileInfo.Payload;
                    // D3 pads to at least three digits: Id 7 gives FS007.altdb.altc and Id 1234
                    // gives FS1234.altdb.altc.
                    return string.Format("FS{0:D3}.altdb.altc", idp.Id);
                case Categories.MappingDb:
                    EntityTimestampPayload timestampPayload = (EntityTimestampPayload)fileInfo.Payload;
                    // The K specifier writes Z only for a UTC value. A Local value would add an
                    // offset such as +02:00 and an Unspecified one would add nothing, and neither
                    // form would match the patterns GetRecord uses.
                    if (timestampPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", nameof(fileInfo));
                    }

                    return string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb.altc", timestampPayload.Timestamp);

                case Categories.PartialMappingDb:
                    EntityTimestampPayload oTimestampPayload = (EntityTimestampPayload)fileInfo.Payload;
                    if (oTimestampPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", nameof(fileInfo));
                    }

                    // Unlike the other timestamped names, this one has no .altc suffix.
                    return $"PartialMap{oTimestampPayload.Timestamp:yyyyMMdd'T'HHmmssK}.altdb";

                case Categories.InterimMappingDb:
                    EntityTimestampPayload iTimestampPayload = (EntityTimestampPayload)fileInfo.Payload;
                    if (iTimestampPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", nameof(fileInfo));
                    }

                    // The i after the timestamp is what separates an interim name from a plain
                    // mapping name.
                    return $"Map{iTimestampPayload.Timestamp:yyyyMMdd'T'HHmmssK}i.altdb.altc";

                case Categories.PartialInterimMappingDb:
                    EntityTimestampPayload iiTimestampPayload = (EntityTimestampPayload)fileInfo.Payload;
                    if (iiTimestampPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", nameof(fileInfo));
                    }

                    return $"PartialMap{iiTimestampPayload.Timestamp:yyyyMMdd'T'HHmmssK}i.altdb.altc";

                case Categories.VmConfig:
                    CfgIdPayload cfgPayload = (CfgIdPayload)fileInfo.Payload;
                    if (cfgPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", nameof(fileInfo));
                    }

                    // The config id follows an underscore, which GetCfgFileFilter relies on to cut
                    // the name down to a prefix.
                    return $"Cfg{cfgPayload.Timestamp:yyyyMMdd'T'HHmmssK}_{cfgPayload.CfgId}.bin.altc";
                case Categories.BlackBlockListDb:
                    return "BLDB.altdb.altc";
                case Categories.BackupData:
                    return "BackupData.dat.altc";
                case Categories.LifetimeDb:
                    return "Lifetime.altdb.altc";
                default:
                    // Any category without a case lands here; Invalid is rejected separately above
                    // with NotSupportedException.
                    throw new ArgumentException($"Unsupported File Category: {fileInfo}", nameof(fileInfo));
            }
        }

        public static string GetCfgFileFilter(DateTime timestamp)
        {
            // Formats a full name with a placeholder id of 1 and keeps the part before the
            // underscore, which is Cfg plus the timestamp. A listing with this prefix returns
            // every config for that exact second. The timestamp is formatted as given, so only a
            // UTC value yields the Z that stored names carry.
            return $"Cfg{timestamp:yyyyMMdd'T'HHmmssK}_1.bin.altc".Split('_')[0];
        }

        public static Record GetRecord(string filename, VirtualMachineIdentifier vm)
        {
            // The patterns are tried in order, the first match wins, and matching ignores case.
            var matches = MappingDbPattern.Match(filename);
            if (matches.Success)
            {
                var timestamp = GetTimestamp(matches.Groups[1].Value);
                var mapdbPayload = new EntityTimestampPayload(vm, timestamp);

                return new Record(Categories.MappingDb, mapdbPayload);
            }

            matches = VmConfigPattern.Match(filename);
            if (matches.Success)
            {
                var timestamp = GetTimestamp(matches.Groups[1].Value);
                var cfgPayload = new CfgIdPayload(vm, matches.Groups[2].Value, timestamp);

                return new Record(Categories.VmConfig, cfgPayload);
            }

            // These are prefix checks rather than exact matches, so the .lock suffix of a lock
            // object is accepted.
            if (filename.StartsWith("Lifetime.altdb.altc"))
            {
                return new Record(Categories.LifetimeDb, new EntityPayload(vm));
            }

            if (filename.StartsWith("BackupData.dat.altc"))
            {
                return new Record(Categories.BackupData, new EntityPayload(vm));
            }

            // Any other name, such as a free-space or partial mapping lock, ends here. A caller
            // enumerating a folder gets this exception at the first unrecognised object.
            throw new NotSupportedException("Unknown file found " + filename);
        }

        private static DateTime GetTimestamp(string timestamp)
        {
            // A null provider means the current culture. RoundtripKind turns the trailing Z into
            // DateTimeKind.Utc, so a value captured by the patterns above passes the check below.
            var dateTime = DateTime.ParseExact(
                timestamp,
                "yyyyMMdd'T'HHmmssK",
                null,
                System.Globalization.DateTimeStyles.RoundtripKind);

            if (dateTime.Kind != DateTimeKind.Utc)
            {
                throw new System.IO.InvalidDataException($"{timestamp} : filename timestamp wasn't in UTC");
            }

            return dateTime;
        }

        public static string GetFileFilter(Categories category)
        {
            switch (category)
            {
                case Categories.MappingDb:
                    // Returns only the first three characters, Map, as a listing prefix. It also
                    // matches any other name that starts with Map.
                    return "Map{0:yyyyMMdd'T'HHmmssK}.altdb.altc".Substring(0, 3);
                case Categories.BackupData:
                    // Yields the prefix Bac.
                    return "BackupData.dat.altc".Substring(0, 3);
            }

            throw new NotSupportedException($"Category {category} is not supported");
        }

        /// <summary>
        /// Gives the mapping database name without the .altc suffix: Map, the timestamp ending in
        /// Z, then .altdb.
        /// </summary>
        public static string GetMapDbUncompressedFilename(DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
            }

            return string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb", timestamp);
        }
    }
}
