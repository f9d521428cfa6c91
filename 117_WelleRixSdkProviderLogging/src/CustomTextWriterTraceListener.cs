namespace WelleRix.Sdk.Provider.Logging
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// The file is opened on demand by EnsureWriter, so a listener whose writer was closed reopens
    /// the path on its next write or flush.
    /// </summary>
    internal class CustomTextWriterTraceListener : System.Diagnostics.TextWriterTraceListener
    {
        private string fileName;

        public CustomTextWriterTraceListener(string fileName) : base(fileName)
        {
            // Kept here because EnsureWriter reopens from it. It is set to null once opening fails
            // for good, which stops all later attempts.
            this.fileName = fileName;
        }
        
        // WriteLine
        //
        public override void WriteLine(string message)
        {
            if (!EnsureWriter())
            {       // false means file wasn't there to write to
                return;
            }

            base.WriteLine(message);
        }

        public override void Write(string message)
        {
        }

        // Close
        //
        public override void Close()
        {
            if (Writer != null)
            {
                try
                {
                    Writer.Close();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            // Clearing Writer is what makes the next EnsureWriter reopen the file.
            Writer = null;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    Close();
                }
                else
                {
                    if (Writer != null)
                    {
                        try
                        {
                            Writer.Close();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }

                    Writer = null;
                }
            }
            finally
            {
                // In finally so base cleanup runs even if closing throws something other than
                // ObjectDisposedException.
                base.Dispose(disposing);
            }
        }
        
        // Flush
        //
        public override void Flush()
        {
            if (!EnsureWriter())
            {       // false means file wasn't there to write to
                return;
            }

            try
            {
                Writer.Flush();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // GetEncodingWithFallback
        //
        private static Encoding GetEncodingWithFallback(Encoding encoding)
        {
            // Cloned so the fallbacks are set on a private copy. Replacement fallbacks substitute
            // unencodable characters instead of throwing.
            Encoding cloned = (Encoding)encoding.Clone();
            cloned.EncoderFallback = EncoderFallback.ReplacementFallback;
            cloned.DecoderFallback = DecoderFallback.ReplacementFallback;
            return cloned;
        }        
        
        // EnsureWriter
        //
        // Returns true if a writer is open, otherwise false.
        //
        internal bool EnsureWriter()
        {
            // either for the first time, or after an error we need to recreate the writer

            bool someOpen = true;
            if (Writer == null)
            { // we will assuming this is due to a failure in constructor
                someOpen = false;

                if (fileName == null)
                {
                    return someOpen;
                }

                Encoding encoding = GetEncodingWithFallback(new UTF8Encoding(false));

                string fullPath = Path.GetFullPath(fileName);

                var dirNameOnly = Path.GetDirectoryName(fullPath);
                var fileNameOnly = Path.GetFileName(fullPath);

                // MaxTryCount of 2 gives one retry. If the path is locked, a GUID-prefixed name in
                // the same folder is tried, and a second IOException ends the loop with nothing
                // open.
                for (int i = 0; i < MaxTryCount; i++)
                {
                    try
                    {
                        // Appends to an existing file. The redirected name is not stored in
                        // fileName, so the next reopen tries the original path first.
                        Writer = new StreamWriter(fullPath, true, encoding, 4096);
                        someOpen = true;
                    }
                    // Handling most IO and Security related exceptions here
                    // This is nessasary to handle conditions such as when the process does not have permission to the file path.
                    // or the other process get me the file.
                    // Other exceptions, like invalid argument still throws.
                    catch (IOException)
                    {
                        // Change file name by appending guid at the head.
                        fileNameOnly = Guid.NewGuid().ToString() + fileNameOnly;
                        fullPath = Path.Combine(dirNameOnly, fileNameOnly);
                        continue; // retry
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (System.Exception)
                    {
                        // Could not create stream. 
                        // Back away from this. Disable writing at this time, but we don't want to prevent startup.
                    }
                    // UnauthorizedAccessException and other failures skip the retry and leave
                    // someOpen false.
                    break;
                }
                if (!someOpen)
                {
                    fileName = null; // give up on future attempts
                }
            }
            return someOpen;
        }

        private static int MaxTryCount = 2;
    }
}
