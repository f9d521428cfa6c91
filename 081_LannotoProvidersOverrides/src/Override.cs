/*
 * Reads an override value from a single file on demand, either as raw text converted to T or as
 * JSON deserialized into T, and can rename the file aside so it no longer applies. The path is
 * fixed at construction; every GetValue call reads the file again, so edits to the file show up on
 * the next call. Failures while reading or converting are logged and turned into default(T) rather
 * than thrown.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace Lannoto.Providers.Overrides
{
    public class Override<T> : IOverride<T>
    {
        private readonly ILogProvider logProvider;
        private readonly string filePath;
        /// <summary>
        /// Holds the raw text from the most recent read, and each successful read replaces it.
        /// </summary>
        private object value;

        public Override(ILogProvider logProvider, string filePath)
        {
            if (logProvider == null)
                throw new ArgumentNullException(nameof(logProvider));
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath));

            this.logProvider = logProvider;
            this.filePath = filePath;
        }

        public bool FileExists()
        {
            return FileOp.Exists(filePath);
        }

        /// <summary>
        /// Returns default(T) both when the file is absent, with nothing logged, and when reading
        /// or conversion fails, with the exception traced.
        /// </summary>
        public T GetValue(bool fromJson = false)
        {
            try
            {
                if (FileOp.Exists(filePath))
                {
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                    {
                        using (StreamReader streamReader = new StreamReader(fileStream))
                        {
                            value = streamReader.ReadToEnd();
                        }
                    }
                        
                    if (fromJson)
                    {
                        return JsonConvert.DeserializeObject<T>(Convert.ToString(value));
                    }

                    // For a nullable T the conversion targets the underlying type. With T = int?
                    // and file text "30", ChangeType yields a boxed 30 that casts to int?; an
                    // empty file throws FormatException, and the catch turns that into null.
                    Type t = typeof(T);
                    t = Nullable.GetUnderlyingType(typeof(T)) ?? t;
                    return (T)Convert.ChangeType(value, t);

                }
            }
            catch (Exception e)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), e);
            }
            return default(T);
        }

        public void ArchiveFile()
        {
            if (FileOp.Exists(filePath))
            {
                // Renames "name" to "name.archived", so FileExists no longer finds the override
                // once the move has taken place.
                FileOp.SafeMove(filePath, filePath + ".archived");
            }
        }
    }
}
