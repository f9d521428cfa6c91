/*
 * Pairs a DateTime with a FileInfo; the caller passes the date in, and it is not read from the
 * file.
 */
using System;
using System.IO;

namespace WelleRix.Sdk.Contracts.Data.Logging.Retention
{
    public class RetentionFileMap
    {
        public RetentionFileMap(DateTime date, FileInfo fi)
        {
            FileDate = date;
            FileFi = fi;
        }
        public DateTime FileDate { get; set; }
        public FileInfo FileFi { get; set; }
    }
}
