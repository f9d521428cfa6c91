/*
 * Reads named string resources for one product from a signed application XML file and a
 * per-installation user XML file, and appends entries to an XML log. The constructor works out the
 * install and user folders, calls CalculateSign to compute and store the application signature,
 * loads both documents, reads the company names and opens the log. Lookups go through Resource,
 * which first counts matches through ResourceExists and then reads them with ReadResource; the
 * first path segment picks the App or User document. Signing hashes the Signed node with MD5 and
 * raises it by modular exponentiation for comparison with the stored Signature text. The log
 * writer, its path and the flush counter are static, so every instance shares one log stream.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using Lannoto.Providers.PathBuilders;

namespace Lannoto.Apps.ExchangeRestore
{
    /// <summary>
    /// Provides access to exe.xml resources
    /// </summary>
    public class Installation
    {
        /// <summary>
        /// The constructor reads this flag. When it is set, that constructor may trim the log
        /// folder and then clears the flag, so only the next instance built does the check.
        /// </summary>
        public static bool NeedCheckLogSize = false;
        /// <summary>
        /// Counts entries written since the last flush. Log flushes on any error, and on the
        /// warning that finds this at 4, so warnings reach disk in groups of five.
        /// </summary>
        private static int logCount = 0;
        /// <summary>
        /// Scratch slot that LoadDocument fills. LoadXmlDocuments copies it into XmlDocApp or
        /// XmlDocUser right after each load, so the second load must not come before the first
        /// copy.
        /// </summary>
        private XmlDocument _XmlDoc;
        private bool _Validated;
        /// <summary>
        /// Static, so a later instance reuses the open writer when its log path matches logPath
        /// instead of opening the file a second time.
        /// </summary>
        private static StreamWriter s = null;
        private static XmlTextWriter xtw = null;
        private static string logPath = null;
        private XmlDocument XmlDocApp { get; set; }
        private XmlDocument XmlDocUser { get; set; }
        /// <summary>
        /// Catch blocks compare exceptions to this object by reference so it can pass through
        /// unchanged. Every rethrow must therefore reuse this same instance, not wrap it.
        /// </summary>
        private static System.Exception InvalidSign = new System.Exception("The program was unable to load required XML data. \n"
        + "Please, contact our support team at http://www.support.example/customer-support/");
        /// <summary>
        /// ApplicationData plus CompanyShortName. It is used here only to build globalIniPath.
        /// </summary>
        private string AppDataPath
        {
            get;
            set;
        }

        private string globalIniPath { get; set; }
        private const string language = "en";

        /// <summary>
        /// The fixed language picks the Localization child used for every App lookup, e.g.
        /// /esr/Signed/Localization/en.
        /// </summary>
        private static string CurrentLanguage
        {
            get
            {
                return language;
            }
        }

        /// <summary>
        /// The constructor sets this to "esr". ReadResource compares requests against it to decide
        /// whether to swap in another product's documents for the duration of a read.
        /// </summary>
        public string CurrentProduct
        {
            get;
            private set;
        }

        /// <summary>
        /// The grandparent folder of the executable. Products are searched as subfolders of it.
        /// </summary>
        private readonly string InstallationRoot;
        private readonly string InstallationFolder;
        /// <summary>
        /// Stays empty until the constructor reads it from resources. Until then GetLogRoot
        /// resolves to the bare ApplicationData folder.
        /// </summary>
        private readonly string CompanyShortName = "";
        private readonly object thisLock = new object();
        /// <summary>
        /// Decides whether catch blocks rethrow or fall back to null or the default value. The
        /// constructor overrides this default with its argument.
        /// </summary>
        private readonly bool ExposeExceptions = true;
        private readonly string UserResourceRoot;

        private const string logFileName = "log.xml";
        private string logFile = null;
        /// <summary>
        /// Sentinel default value. When a caller passes it to Resource, a missing resource is
        /// logged and rethrown (if exceptions are exposed) instead of being returned as the
        /// default.
        /// </summary>
        private const string ResourceDefaultException = "BFA3F7BA-5A5E-11DF-8DDA-4CD3DED72085";
        private const string resourceFileExtension = ".xml";
        private bool expirationNotifyShown
        {
            get;
            set;
        }

        /// <summary>
        /// Leaves _XmlDoc unchanged when the path is empty. Validation does not inspect the loaded
        /// document: AppResourcesValidate compares the two sign fields that CalculateSign stored
        /// earlier.
        /// </summary>
        private void LoadDocument(string xmlpath, bool validate, string product)
        {
            if (string.IsNullOrEmpty(xmlpath))
                return;

            _XmlDoc = new XmlDocument();
            _XmlDoc.Load(xmlpath);
            // With _Validated reset here, the next check returns early only when validation was
            // not requested.
            _Validated = false;

            if (_Validated || !validate)
                return;

            _Validated = AppResourcesValidate(product);

            if (!_Validated)
                throw InvalidSign;
        }

        /// <summary>
        /// Returns the MD5 of the input's ASCII bytes as 32 lower-case hex characters. Callers keep
        /// the first 8 characters as part of a folder name. ASCII encoding turns any non-ASCII
        /// character into '?' before hashing.
        /// </summary>
        private string CreateMD5Hash(string input)
        {
            try
            {
                // Use input string to calculate MD5 hash
                MD5 md5 = System.Security.Cryptography.MD5.Create();
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();

                foreach (byte hashByte in hashBytes)
                {
                    // "x2" pads each byte to two digits, e.g. 0x0A gives "0a", which keeps the
                    // result at a fixed 32 characters.
                    sb.Append(hashByte.ToString("x2"));
                }

                return sb.ToString();
            }
            catch (System.Exception ex)
            {
                Log(LogType.error, ex.ToString());
                if (ExposeExceptions)
                    throw;
                return null;
            }
        }

        private readonly System.Exception ResourceDoesNotExist = new System.Exception("Resource does not exist.");
        private readonly System.Exception XmlNotFoundException = new System.Exception("The required XML file was not found. Please reinstall the software. \n"
            + "If the problem remains, please contact our support team.");

        /// <summary>
        /// Compares the computed and stored signatures ordinally. On a mismatch it logs the product
        /// and its app file path and returns false rather than throwing.
        /// </summary>
        private bool AppResourcesValidate(string product)
        {
            bool ret = false;

            try
            {
                if (string.Compare(_RealSignApp, _StoredSignApp, StringComparison.Ordinal) == 0)
                    ret = true;
                else
                    throw new System.Exception("App sign is invalid for file:" + AppResourceFile(product) + ". Product:" + product);
            }
            catch (System.Exception ex)
            {
                Log(LogType.error, ex.Message);
            }

            return ret;
        }

        private const string PublicKey = "401820932913502514928474837621084165508083510176407985315828561916278820251050954698045339310565291501933975666351839926185377673425318265404021878396059";
        private const string Modulus = "516629233903484192664551095799928192265118835238011528138217170230794466872344152906090774116881751673263621780075689749812863015204099881168775901793839";

        /// <summary>
        /// Hashes the ASCII bytes of the text with MD5, builds a BigInteger from the digest,
        /// rebuilds it from its own hex text, and then raises it to the constant exponent modulo
        /// the constant modulus. The hex result is what gets compared with the Signature node's
        /// text.
        /// </summary>
        private static string GetSign(string toSign)
        {
            BigInteger publicKey = new BigInteger(PublicKey, 10);
            BigInteger modulus = new BigInteger(Modulus, 10);

            var md5 = MD5.Create();
            var signature = new BigInteger(md5.ComputeHash(Encoding.ASCII.GetBytes(toSign)));
            var signature1 = new BigInteger(signature.ToHexString(), 16);
            return signature1.modPow(publicKey, modulus).ToHexString();
        }

        /// <summary>
        /// Set only by CalculateSign with overwrite true: the first holds the value computed from
        /// the Signed node, the second the Signature node's inner XML.
        /// </summary>
        private string _RealSignApp;
        private string _StoredSignApp;

        /// <summary>
        /// In count mode it returns how many nodes match as a string; otherwise it returns their
        /// text. A product other than CurrentProduct has its documents loaded first, and the
        /// current product's documents are reloaded before a successful return.
        /// </summary>
        private string ReadResource(string product, string resource, bool xml, bool count)
        {
            string xpath = "";
            try
            {
                if (product != CurrentProduct)
                    LoadXmlDocuments(product);

                // For "App/CompanyName" this gives "App". The root becomes
                // /esr/Signed/Localization/en, and "App/CompanyName" is then selected relative to
                // that root.
                string rootChild = resource.Split(new char[] { '/' })[0];
                XmlDocument xmlDoc;

                switch (rootChild)
                {
                    case "App":
                        xmlDoc = XmlDocApp;
                        xpath = "/" + product + "/Signed/Localization/" + CurrentLanguage;
                        break;
                    case "User":
                        // Rebuilds a missing user file from the app file's Signed/User node. That
                        // step also refreshes XmlDocUser, but it always works on CurrentProduct.
                        if (!File.Exists(UserResourceFile(product)))
                            UserResourcesValidate(true);
                        xmlDoc = XmlDocUser;
                        xpath = "/" + product;
                        break;
                    default:
                        throw ResourceDoesNotExist;
                }                

                // A missing root yields "0". In count mode that means no match; in text mode the
                // caller receives the literal "0".
                var root = xmlDoc.SelectSingleNode(xpath);
                if (root == null)
                {
                    return "0";
                }

                var pathStr = "";


                var nodes = root.SelectNodes(resource);
                if (count)
                {
                    pathStr = nodes.Count.ToString(CultureInfo.InvariantCulture);
                    return pathStr;
                }

                // One match returns its inner XML. Several matches are joined as their outer XML,
                // e.g. two <Item>a</Item> nodes give "<Item>a</Item><Item>a</Item>".
                switch (nodes.Count)
                {

                    case 0:
                        throw ResourceDoesNotExist;
                    case 1:
                        pathStr = nodes[0].InnerXml;
                        break;
                    default:
                        pathStr = nodes.Cast<XmlNode>().Aggregate(pathStr, (current, n) => current + n.OuterXml);
                        break;
                }

                // Undoes the three entity escapes so the caller gets raw text. &amp; goes last so
                // that "&amp;lt;" becomes "&lt;" and is not unescaped twice.
                if (!xml)
                {
                    pathStr = pathStr.Replace("&gt;", ">");
                    pathStr = pathStr.Replace("&lt;", "<");
                    pathStr = pathStr.Replace("&amp;", "&");
                }
                // Puts the current product's documents back after a read for another product.
                if (product != CurrentProduct)
                    LoadXmlDocuments();
                return pathStr;
            }
            catch (System.Exception ex)
            {
                // Count mode turns every failure into "0", so ResourceExists reports a resource as
                // absent instead of throwing.
                if (count)
                    return "0";

                Log(product, LogType.error, "ReadResource(, " + xpath + ", " + resource + ") has failed. " + ex.Message);

                // InvalidSign passes through as is. Every other failure becomes
                // ResourceDoesNotExist, which Resource can map to its default.
                if (ex == InvalidSign)
                    throw ex;
                throw ResourceDoesNotExist;
            }
        }

        private void LoadXmlDocuments()
        {
            LoadXmlDocuments(CurrentProduct);
        }

        /// <summary>
        /// Loads XML from 2 files
        /// </summary>
        private void LoadXmlDocuments(string product)
        {
            // "esr.xml" is resolved against the current working directory, not the install folder.
            // Any failure here is logged and surfaces as InvalidSign.
            try
            {
                // first load new signed format
                LoadDocument("esr.xml", true, product);
                XmlDocApp = _XmlDoc;

                // The user file must exist before the following load, so it is generated from the
                // app file when missing.
                if (!File.Exists(UserResourceFile(product)))
                    UserResourcesValidate(product, true);

                // now load user file
                LoadDocument(UserResourceFile(product), true, product);
                XmlDocUser = _XmlDoc;
            }
            catch (System.Exception ex)
            {
                Log(product, LogType.error, "LoadXmlDocuments has failed. " + ex.Message + " " + ex.StackTrace);
                throw InvalidSign;
            }
        }

        /// <summary>
        /// Calculates new sign for exe.xml
        /// </summary>
        /// <param name="overwrite">overwrites correct sign with new one</param>
        private void CalculateSign(bool overwrite)
        {
            CalculateSign(CurrentProduct, overwrite);
        }

        /// <summary>
        /// Needs a non-empty product and esr.xml in the working directory. If the Signed node is
        /// missing, it returns without touching the sign fields.
        /// </summary>
        private void CalculateSign(string product, bool overwrite)
        {
            {
                try
                {
                    if (string.IsNullOrEmpty(product) || !File.Exists("esr.xml"))
                        throw XmlNotFoundException;


                    XmlDocument appxml = new XmlDocument();
                    appxml.Load("esr.xml");

                    var x2 = "/" + product + "/Signed";
                    var node = appxml.SelectSingleNode(x2);
                    if (node == null)
                        return;

                    var inputForMd5Hash = node.InnerXml;

                    x2 = "/" + product + "/Signature";
                    node = appxml.SelectSingleNode(x2);

                    // The signature is computed even when overwrite is false, but it is only kept
                    // when overwrite is true.
                    var calculatedSign = GetSign(inputForMd5Hash);

                    if (!overwrite)
                        return;

                    _StoredSignApp = node.InnerXml;
                    _RealSignApp = calculatedSign;
                }
                catch (System.Exception ex)
                {
                    Log(LogType.error, string.Format("CalculateSign failed: " + ex.Message));
                    throw;
                }
            }
        }

        /// <summary>
        /// Requires the product's app file, found through ProductPath, to have a root element named
        /// after the product; then it checks the stored sign fields. Any exception yields false.
        /// </summary>
        private bool IsResourcesValid(string product)
        {
            try
            {
                XmlDocument appxml = new XmlDocument();
                appxml.Load(AppResourceFile(product));
                if (appxml.SelectSingleNode(product) == null)
                    return false;

                // now check signature
                return AppResourcesValidate(product);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a folder that holds product.xml together with product.exe or product_ug.exe. For
        /// "esr" that is esr.xml plus esr.exe or esr_ug.exe. Since res is already a full path when
        /// directory is absolute, Path.Combine returns it unchanged.
        /// </summary>
        private static bool DetectProductByExe(string directory, string product)
        {
            string file = product + ".exe";
            string upgFile = product + "_ug.exe";
            string res = directory + Path.DirectorySeparatorChar + product + resourceFileExtension;
            string resfile = Path.Combine(directory, file);
            string resupgfile = Path.Combine(directory, upgFile);
            string respathfile = Path.Combine(directory, res);
            return File.Exists(resfile) && File.Exists(respathfile)
                    || File.Exists(resupgfile) && File.Exists(respathfile);
        }

        /// <summary>
        /// Before logFile is set this is ApplicationData\CompanyShortName, and the folder is
        /// created. After that it is simply the log file's directory.
        /// </summary>
        private string GetLogRoot()
        {
            string result;

            if (string.IsNullOrEmpty(logFile))
            {
                result = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (!result.EndsWith(@"\"))
                    result += @"\";
                result += CompanyShortName;
                Directory.CreateDirectory(result);
            }
            else
            {
                result = Path.GetDirectoryName(logFile);
            }

            return result;
        }

        private string GetLogFolder()
        {
            return GetLogFolder(CurrentProduct);
        }

        /// <summary>
        /// A non-empty App/ProductHandle resource replaces the product name in the log path. This
        /// goes through Resource and so may read the loaded documents.
        /// </summary>
        private string GetProduct(string product)
        {
            string appHandle = this.Resource("App/ProductHandle", "");
            if (appHandle != "")
                return appHandle;

            return product;
        }

        private string GetLogFolder(string product)
        {
            string result = GetLogRoot();
            if (!result.EndsWith(@"\"))
                result += @"\";

            if (string.IsNullOrEmpty(logFile))
            {
                result += GetProduct(product);
                result += @"\Logs";
            }

            if (result.EndsWith(@"\"))
                result = result.Remove(result.Length - 1);

            Directory.CreateDirectory(result);

            return result;
        }

        private void SetLogPath()
        {
            this.logFile = GetLogFolder() + Path.DirectorySeparatorChar + logFileName;
            LoadLogFile();
        }

        /// <summary>
        /// Keeps the shared writer when it already points at this log file. A new file is seeded
        /// with the XML declaration, a stylesheet instruction and an opening Log element, and
        /// entries are then appended after it.
        /// </summary>
        private void LoadLogFile()
        {
            try
            {
                if (s != null && logPath == logFile)
                    return;

                if (!File.Exists(logFile))
                {
                    if (!Directory.Exists(Path.GetDirectoryName(logFile)))
                        Directory.CreateDirectory(Path.GetDirectoryName(logFile));

                    String res = "{0}\n{1}\n{2}\n";
                    res = String.Format(res, @"<?xml version=""1.0"" encoding=""utf-8"" ?>", @"<?xml-stylesheet type=""text/xsl"" href=""orlogstyle.xsl""?>",
                        "<Log>");

                    File.AppendAllText(logFile, res);
                }

                // Append mode, so entries from earlier runs stay in the file.
                s = new StreamWriter(this.logFile, true);
                xtw = new XmlTextWriter(s);
                logPath = logFile;
            }
            catch (Exception ex)
            {
                Log(LogType.error, "[Installation] LoadLogFile Error " + ex.Message + " " + ex.StackTrace);
            }
        }

        private enum LogType
        {
            error = 0,
            warning = 1
        }

        /// <summary>
        /// Adds up the sizes of every non-.dmp file under the log folder, recursively. Integer
        /// division means trimming starts at 201 MiB: 210 MiB gives 210 &gt; 200 and deletes, while
        /// 200.9 MiB gives 200 and keeps everything.
        /// </summary>
        private void CheckLogSize()
        {
            String result = GetLogFolder();

            var _files = Directory.GetFiles(result, "*.*", SearchOption.AllDirectories);
            long allFilesSize = 0;

            foreach (var _file in _files)
            {
                try
                {
                    if (Path.GetExtension(_file) == ".dmp")
                        continue;
                    FileInfo fi = new FileInfo(_file);
                    allFilesSize += fi.Length;
                }
                catch (Exception ex)
                {
                    Log(LogType.error, "[Installation] CheckLogSize Error " + ex.Message + " " + ex.StackTrace);
                }
            }

            if (allFilesSize / 1024 / 1024 > 200)
            {
                // Deletes each non-.dmp file counted above; a failure on one file is logged and
                // the loop moves on.
                foreach (var _file in _files)
                {
                    try
                    {
                        if (Path.GetExtension(_file) == ".dmp")
                            continue;
                        var fi = new FileInfo(_file);
                        fi.Delete();
                    }
                    catch (Exception ex)
                    {
                        Log(LogType.error, "[Installation] CheckLogSize Error " + ex.Message + " " + ex.StackTrace);
                    }
                }

                // Subfolders are listed after the file deletions. The Exists check skips folders
                // already removed with a deleted parent, and any folder still holding a .dmp file
                // is kept.
                var dirs = Directory.GetDirectories(result, "*.*", SearchOption.AllDirectories);

                foreach (var dir in dirs)
                {
                    try
                    {
                        if (Directory.Exists(dir))
                        {
                            var _dir = new DirectoryInfo(dir);

                            var _innerFiles = _dir.GetFiles("*.*", SearchOption.AllDirectories);
                            var _reallyDelete = true;
                            foreach (var _info in _innerFiles.Where(_info => Path.GetExtension(_info.Name) == ".dmp"))
                                _reallyDelete = false;
                            if (_reallyDelete)
                                _dir.Delete(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(LogType.error, "[Installation] CheckLogSize Error " + ex.Message + " " + ex.StackTrace);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first subfolder of InstallationRoot that DetectProductByExe accepts,
        /// otherwise InstallationRoot\product whether it exists or not.
        /// </summary>
        private string ProductPath(string product)
        {
            try
            {
                DirectoryInfo appDir = new DirectoryInfo(InstallationRoot);

                foreach (var productDir in appDir.GetDirectories().Where(productDir => DetectProductByExe(productDir.FullName, product)))
                {
                    return productDir.FullName;
                }

                return InstallationRoot + Path.DirectorySeparatorChar + product;
            }
            catch (System.Exception ex)
            {
                Log(LogType.error, ex.ToString());
                if (ExposeExceptions)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Does nothing until LoadLogFile has opened the shared writer, so messages logged before
        /// that are dropped. Each entry is a small Entry element followed by a newline.
        /// </summary>
        private void Log(string product, LogType logType, string message)
        {
            try
            {
                lock (thisLock)
                {
                    if (xtw == null)
                        return;

                    xtw.WriteStartElement("Entry");
                    xtw.WriteElementString("Time", DateTime.Now.ToString("hh:mm:ss.fff"));
                    xtw.WriteElementString("Product", product);
                    xtw.WriteElementString("LogType", logType.ToString());
                    xtw.WriteElementString("Message", message);
                    xtw.WriteEndElement();
                    xtw.WriteString("\n");

                    // Errors are flushed at once so they survive a crash. Warnings wait until the
                    // counter reaches 4.
                    if (logCount == 4 || logType == LogType.error)
                    {
                        xtw.Flush();
                        logCount = 0;
                    }
                    else
                        logCount++;
                }
            }
            catch (IOException)
            {
            }
            catch (System.Exception)
            {
                // IOExceptions are swallowed above. Any other failure is rethrown only when
                // exceptions are exposed.
                if (ExposeExceptions)
                    throw;
            }
        }

        private void Log(LogType logType, string message)
        {
            Log(CurrentProduct, logType, message);
        }

        /// <summary>
        /// The product's app file is product.xml inside the folder ProductPath finds.
        /// </summary>
        private string AppResourceFile(string product)
        {
            return Path.Combine(ProductPath(product), product + resourceFileExtension);
        }

        /// <summary>
        /// Missing resources, and resources of another product whose app file fails
        /// IsResourcesValid, give the default. Only the current product skips that validity check.
        /// </summary>
        private string Resource(string product, string resource, string defaultvalue)
        {
            try
            {
                if (this.ResourceExists(product, resource) > 0)
                    if (product == CurrentProduct)
                        return ReadResource(product, resource, false, false);
                    else if (IsResourcesValid(product))
                        return ReadResource(product, resource, false, false);
                    else return defaultvalue;
                else
                    return defaultvalue;
            }
            catch (System.Exception ex)
            {
                if (ex == InvalidSign)
                    throw ex;
                // A missing resource gives the default unless the caller passed the sentinel,
                // which instead forces logging and a rethrow when exceptions are exposed.
                if (ex == ResourceDoesNotExist && defaultvalue != ResourceDefaultException)
                {
                    return defaultvalue;
                }
                else
                {
                    Log(LogType.error, ex.ToString());
                    if (ExposeExceptions)
                        throw;
                    return defaultvalue;
                }
            }
        }

        public string Resource(string resource, string defaultvalue)
        {
            return Resource(CurrentProduct, resource, defaultvalue);
        }

        /// <summary>
        /// Parses the count that ReadResource returns in count mode; a missing root or any error
        /// reads as 0.
        /// </summary>
        private int ResourceExists(string product, string resource)
        {
            return Convert.ToInt32(ReadResource(product, resource, false, true));
        }

        /// <summary>
        /// Prefers UserResourceRoot\product\product.xml. The fallback lives under
        /// CommonApplicationData in a folder named from the install folder plus 8 hex digits of the
        /// MD5 of the full InstallationRoot, unlike the constructor, which hashes the lower-cased
        /// folder name. If neither file exists, the primary path is returned so it gets created
        /// there.
        /// </summary>
        private string UserResourceFile(string product)
        {
            string res = UserResourceRoot + Path.DirectorySeparatorChar + product + Path.DirectorySeparatorChar + product + resourceFileExtension;
            if (File.Exists(res))
                return res;
            else
            {
                // For install folder "Suite" this is "Suite." followed by 8 hex digits; an empty
                // folder name leaves only the digits.
                string altRoot = (InstallationFolder == "" ? "" : InstallationFolder + ".") +
                    CreateMD5Hash(InstallationRoot).Substring(0, 8);
                altRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                          Path.DirectorySeparatorChar + altRoot;

                string altResFile = altRoot + Path.DirectorySeparatorChar + product +
                                   Path.DirectorySeparatorChar + product + resourceFileExtension;

                if (File.Exists(altResFile))
                    return altResFile;
                else
                    return res;
            }
        }

        /// <summary>
        /// Does nothing unless reset is true. Otherwise it copies the app file's Signed/User node
        /// into a document that keeps only the product root, saves it as the user file and makes it
        /// the current XmlDocUser. A missing app file only logs a warning and leaves XmlDocUser as
        /// it was.
        /// </summary>
        private void UserResourcesValidate(string product, bool reset)
        {
            try
            {
                if (File.Exists(UserResourceFile(product)) && !reset)
                    return;

                if (!reset)
                    return;

                XmlDocument appxml = new XmlDocument();
                string res = AppResourceFile(product);
                if (!File.Exists(res))
                {
                    Log(LogType.warning, "User resource validate: Path not found:" + res);
                    return;
                }

                appxml.Load(res);

                var userNode = appxml.SelectSingleNode("/" + product + "/Signed/User");
                if (userNode == null)
                {
                    throw Installation.InvalidSign;
                }

                // Cloned before the root is cleared, because clearing the root removes the
                // original node. The result looks like <esr><User>...</User></esr>, which matches
                // ReadResource's "/" + product root, so "User/..." paths resolve.
                var user = userNode.Clone();
                appxml.SelectSingleNode(product).InnerXml = "";
                appxml.SelectSingleNode(product).AppendChild(user);

                var userFileDir = UserResourceRoot + Path.DirectorySeparatorChar + product;
                if (!Directory.Exists(userFileDir))
                    Directory.CreateDirectory(userFileDir);

                var userFile = UserResourceFile(product);
                // Checked before saving so that the access rule is added only when the file is
                // first created.
                var fileCreated = !File.Exists(userFile);

                appxml.Save(userFile);

                if (fileCreated)
                {
                    try
                    {
                        // Grants Modify to Everyone; a failure is logged and does not stop the
                        // load.
                        var fileSecurity = File.GetAccessControl(userFile);
                        fileSecurity.AddAccessRule(new FileSystemAccessRule("Everyone", FileSystemRights.Modify, AccessControlType.Allow));
                        File.SetAccessControl(userFile, fileSecurity);
                    }
                    catch (Exception ex)
                    {
                        Log(LogType.error, "[Installation] UserResourcesValidate Error " + ex.Message + " " + ex.StackTrace);
                    }
                }
                XmlDocUser = appxml;
            }
            catch (System.Exception ex)
            {
                Log(LogType.error, ex.Message + " " + ex.StackTrace);
                if (ex == InvalidSign)
                    throw ex;
                if (ExposeExceptions)
                    throw;
            }
        }

        private void UserResourcesValidate(bool reset)
        {
            UserResourcesValidate(CurrentProduct, reset);
        }

        /// <summary>
        /// For "C:\Apps\Suite\esr\esr.exe", InstallationRoot is "C:\Apps\Suite" and
        /// InstallationFolder is "Suite". The order matters: CurrentProduct feeds CalculateSign,
        /// the stored signs feed validation in LoadXmlDocuments, and CompanyShortName must be read
        /// before SetLogPath builds the log folder.
        /// </summary>
        public Installation(string executable, bool exposeExceptions, ProductBrandManager productBrandManager)
        {
            try
            {
                ExposeExceptions = exposeExceptions;

                InstallationRoot = Path.GetDirectoryName(executable);
                InstallationRoot = Path.GetDirectoryName(InstallationRoot);

                InstallationFolder = Path.GetFileName(InstallationRoot);

                // Folder name plus the first 8 hex digits of the MD5 of the lower-cased folder
                // name, e.g. "Suite." followed by the hash digits of "suite".
                string userAltRoot = (InstallationFolder == "" ? "" : InstallationFolder + ".") +
                                     CreateMD5Hash(InstallationFolder.ToLower()).Substring(0, 8);

                string userRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                userRoot = Path.Combine(userRoot, productBrandManager.CompanyName);
                userRoot = Path.Combine(userRoot, "VellarelHyperVBackupProfileV4");
                userRoot = Path.Combine(userRoot, "EDBConsole");
                userRoot = Path.Combine(userRoot, userAltRoot);

                UserResourceRoot = userRoot;

                CurrentProduct = "esr";
                CalculateSign(true);
                // Swaps the static exception for a new object with the same message. Reference
                // checks made after this point compare against the new object.
                InvalidSign = new System.Exception(GetInvalidSignMessage());
                LoadXmlDocuments();
                var companyName = Resource("App/CompanyName", "");
                CompanyShortName = Resource("App/CompanyShortName", companyName);
                expirationNotifyShown = false;

                AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + CompanyShortName;

                if (NeedCheckLogSize)
                {
                    // A stored "0" skips the size check; a missing value defaults to "1", so the
                    // check runs.
                    if (Resource("User/NormalTermination", "1") != "0")
                        CheckLogSize();
                    NeedCheckLogSize = false;
                }
                globalIniPath = AppDataPath + Path.DirectorySeparatorChar + "global.ini";

                SetLogPath();
            }
            catch (System.Exception ex)
            {
                // A failed setup leaves CurrentProduct null while other fields may already be set.
                // The error is logged only if a shared writer is already open.
                CurrentProduct = null;
                Log(LogType.error, string.Format("Installation initialization failed. {0}; {1}", ex.Message, ex.StackTrace));
                if (exposeExceptions)
                    throw;
            }
        }

        /// <summary>
        /// Returns the message of the current InvalidSign so the constructor can rebuild the
        /// exception with the same text.
        /// </summary>
        static string GetInvalidSignMessage()
        {
            return InvalidSign.Message;
        }
    }

}
