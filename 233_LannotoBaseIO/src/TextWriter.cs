using System;
using System.IO;

namespace Lannoto.Base.IO {
    /// <summary>
    /// Whole-file text reads and writes, with failures reported as coded errors. A write replaces
    /// the file through a temporary copy, so readers never see half a file.
    /// </summary>
    public static class TextWriter {
        public const string WriteFailed = "ALTERR_BASE_TEXTWRITER_001";
        public const string ReadFailed = "ALTERR_BASE_TEXTWRITER_002";

        public static void WriteAllText(string path, string contents) {
            try {
                string temp = path + ".tmp";
                File.WriteAllText(temp, contents);
                if (File.Exists(path)) {
                    File.Delete(path);
                }
                File.Move(temp, path);
            } catch (Exception ex) {
                throw new Exception(WriteFailed + "|^|" + path, ex);
            }
        }

        public static string ReadAllText(string path) {
            try {
                return File.ReadAllText(path);
            } catch (Exception ex) {
                throw new Exception(ReadFailed + "|^|" + path, ex);
            }
        }
    }
}
