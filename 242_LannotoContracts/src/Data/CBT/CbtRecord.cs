namespace Lannoto.Contracts.Data.CBT
{
    using System;
    using System.Text;

    /// <summary>
    ///     Log changed offset information
    /// </summary>
    public class CbtRecord
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        public CbtRecord(string driveSourcePath, long offset, long length, DateTime dateTime, NotifyType type)
        {
            // DateTimeStamp has a private setter, so this constructor is the only place it is set.
            this.DriveSourcePath = driveSourcePath;
            this.Offset = offset;
            this.Length = length;
            this.DateTimeStamp = dateTime;
            this.EntryType = type;
        }

        /// <summary>
        ///     The source path of the drive (e.g. /dev/sda)
        /// </summary>
        public string DriveSourcePath { get; set; }

        /// <summary>
        ///     The offset of the change
        /// </summary>
        public long Offset { get; set; }

        /// <summary>
        ///     The number in bytes of the datablock
        /// </summary>
        public long Length { get; set; }

        /// <summary>
        ///     The local time at which the notify block was registered
        /// </summary>
        public DateTime DateTimeStamp { get; private set; }

        /// <summary>
        ///     The type of notify change we receive
        /// </summary>
        public NotifyType EntryType { get; set; }

        /// <summary>
        ///     Value whether the data was written. Not set for type eof.
        /// </summary>
        public enum NotifyType
        {
            /// <summary>
            ///     Written
            /// </summary>
            Write = 0,

            /// <summary>
            ///     EOF
            /// </summary>
            Eof = 1,

            /// <summary>
            ///     Sizealloc
            /// </summary>
            SizeAlloc = 2,

            /// <summary>
            ///     Open
            /// </summary>
            Open = 3,

            /// <summary>
            ///     Close
            /// </summary>
            Close = 4
        }

        /// <summary>
        ///     Serialise this object as a log
        /// </summary>
        /// <returns>Serialized string</returns>
        public string ToShortString()
        {
            // Produces "offset|length|type" with no timestamp or drive path, so lines stay short
            // when many records share one drive; the enum name is written, not its number.
            var returnObj = new StringBuilder();
            returnObj.Append(this.Offset + "|");
            returnObj.Append(this.Length + "|");
            returnObj.Append(this.EntryType);
            return returnObj.ToString();
        }

        /// <summary>
        ///     Serialise this object as a log
        /// </summary>
        /// <returns>Serialized string</returns>
        public override string ToString()
        {
            // Field order is offset, length, type, timestamp, path; anything that splits these
            // lines on '|' depends on that order.
            var returnObj = new StringBuilder();
            returnObj.Append(this.Offset + "|");
            returnObj.Append(this.Length + "|");
            returnObj.Append(this.EntryType + "|");
            // The timestamp uses ':' before the milliseconds, e.g. 19/02/2015 15:17:35:415, so it
            // will not parse with a standard '.' fraction format.
            returnObj.Append(this.DateTimeStamp.ToString("dd/MM/yyyy HH:mm:ss:fff") + "|");
            returnObj.Append(this.DriveSourcePath);
            return returnObj.ToString();
        }
    }
}
