/*
 * Loads an application resource document (esr.xml in the working directory) and a user resource
 * document for each installation, checks a signature over the application document's Signed
 * section, and answers string lookups by XPath through Resource. The constructor fixes the order:
 * it works out the installation root and user resource folder, computes the signature, loads both
 * documents, reads the company names, optionally prunes old logs and then opens the XML log. Paths
 * starting with App are read from the Signed/Localization/en node of the application document.
 * Paths starting with User are read from the product node of the user document, which is built
 * from the product's own resource file when it is missing. The log writers, log path and flush
 * counter are static, so every instance writes through the same stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;

namespace Lannoto.Extensions.ExchangeRestoreService
{
    // given that the class is called more than once, we always need to check if fields should be reset!
    // like the case for NeedCheckLogSize
    public class Installation
    {
        /// <summary>
        /// Scratch result of LoadDocument; callers copy it into XmlDocApp or XmlDocUser right after
        /// each call.
        /// </summary>
        private XmlDocument _XmlDoc;
        private bool _Validated;
        /// <summary>
        /// Counts entries written since the last flush; static, so it is shared by all instances
        /// along with the writers below.
        /// </summary>
        private static int logCount;
        private const string language = "en"; // Installation Setup language

        /// <summary>
        /// Shared append stream to the log file and the XML writer on top of it; LoadLogFile opens
        /// them once per distinct path, and Log writes nothing while xtw is null.
        /// </summary>
        private static StreamWriter s;
        private static XmlTextWriter xtw;
        /// <summary>
        /// Path the shared writers were opened for, compared with logFile so the file is not
        /// reopened.
        /// </summary>
        private static string logPath;
        private const string logFileName = "log.xml";
        private const string resourceFileExtension = ".xml";

        private readonly string InstallationRoot;
        private readonly string InstallationFolder;

        private readonly string CompanyShortName = "";
        private readonly string UserResourceRoot;
        private string logFile = null;
        private readonly object thisLock = new object();
        /// <summary>
        /// When false, most failures are logged and swallowed, and methods return null or the
        /// default value instead of rethrowing.
        /// </summary>
        private readonly bool ExposeExceptions = true;
        /// <summary>
        /// Catch blocks compare against this instance by reference, so it serves as the marker for
        /// a missing resource.
        /// </summary>
        private readonly Exception ResourceDoesNotExist = new Exception("Resource does not exist.");
        /// <summary>
        /// Passing exactly this string as a default value makes Resource treat a missing resource
        /// as an error instead of quietly returning the default.
        /// </summary>
        private readonly string ResourceDefaultException = "BFA3F7BA-5A5E-11DF-8DDA-4CD3DED72085";

        /// <summary>
        /// Computed signature and the one stored in the Signature node; CalculateSign sets both
        /// when overwrite is true and AppResourcesValidate compares them.
        /// </summary>
        private string _RealSignApp;
        private string _StoredSignApp;
        private readonly Exception XmlNotFoundException = new Exception("The required XML file was not found. Please reinstall the software. \nIf the problem remains, please contact our support team.");
        /// <summary>
        /// When set before construction, the next instance may prune logs and then clears the flag,
        /// so the check runs once until it is set again.
        /// </summary>
        public static bool NeedCheckLogSize = false;

        public Installation(string executable, bool exposeExceptions)
        {
            try
            {
                ExposeExceptions = exposeExceptions;

                // Two directory levels up from the executable: for C:\A\Tool\bin\x.exe,
                // InstallationRoot is C:\A\Tool and InstallationFolder is Tool.
                InstallationRoot = Path.GetDirectoryName(executable);
                InstallationRoot = Path.GetDirectoryName(InstallationRoot);
                InstallationFolder = Path.GetFileName(InstallationRoot);

                // For Tool this gives "Tool." followed by the first 8 hex characters of the MD5 of
                // "tool"; an empty folder name (root at a drive root) leaves just the 8
                // characters.
                string folderHash = (InstallationFolder == "" ? "" : InstallationFolder + ".") + CreateMD5Hash(InstallationFolder.ToLower()).Substring(0, 8);
                string createdFolder = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    "Lannoto");
                createdFolder = Path.Combine(createdFolder, "LannotoHyperVBackupProfileV4");
                createdFolder = Path.Combine(createdFolder, "EDBConsole");
                createdFolder = Path.Combine(createdFolder, folderHash);
                UserResourceRoot = createdFolder;

                // CalculateSign and LoadXmlDocuments both read CurrentProduct, so it must be set
                // first.
                CurrentProduct = "esr";

                // The signature must exist before LoadXmlDocuments, because validated loading
                // compares stored and computed signatures and throws InvalidSign on a mismatch.
                CalculateSign(true);

                string invalidSignMessage = GetInvalidSignMessage();
                // Puts a fresh instance with the same message into the static field; catch blocks
                // recognise whichever instance the field holds at the moment they compare.
                InvalidSign = new Exception(invalidSignMessage);

                LoadXmlDocuments();

                // CompanyShortName falls back to CompanyName, which falls back to empty; it names
                // the folder under roaming application data used for logs and global.ini.
                string company = Resource("App/CompanyName", "");
                CompanyShortName = Resource("App/CompanyShortName", company);
                expirationNotifyShown = false;
                AppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) +
                              System.IO.Path.DirectorySeparatorChar + CompanyShortName;

                // Pruning is skipped when the user document records NormalTermination as "0"; a
                // missing entry counts as "1".
                if (NeedCheckLogSize)
                {
                    if (Resource("User/NormalTermination", "1") != "0")
                    {
                        CheckLogSize();
                    }
                    NeedCheckLogSize = false;
                }

                globalIniPath = AppDataPath + System.IO.Path.DirectorySeparatorChar + "global.ini";
                // The log is opened last, so Log calls made earlier in the constructor are written
                // only if another instance already opened the shared writers.
                SetLogPath();
            }
            catch (Exception ex)
            {
                // Leaves CurrentProduct null as the trace of a failed initialisation when the
                // exception is swallowed.
                CurrentProduct = null;

                Log(LogType.error, string.Format("Installation initialization failed. {0}; {1}", ex.Message, ex.StackTrace));
                if (exposeExceptions)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Hold the documents of the product loaded most recently; ReadResource swaps them for
        /// another product and then back.
        /// </summary>
        private XmlDocument XmlDocApp { get; set; }
        private XmlDocument XmlDocUser { get; set; }
        private string AppDataPath { get; set; }
        private string globalIniPath { get; set; }

        private static string CurrentLanguage { get { return language; } }
        public string CurrentProduct { get; private set; }
        private bool expirationNotifyShown { get; set; }

        /// <summary>
        /// Loads the file into _XmlDoc with external resolution switched off. An empty path returns
        /// without touching _XmlDoc, so the caller copies whatever document it held before. With
        /// validate true, a signature mismatch throws InvalidSign.
        /// </summary>
        private void LoadDocument(string xmlpath, bool validate, string product)
        {
            if (string.IsNullOrEmpty(xmlpath))
            {
                return;
            }

            _XmlDoc = new XmlDocument();
            _XmlDoc.XmlResolver = null;
            _XmlDoc.Load(xmlpath);
            _Validated = false;

            if (_Validated || !validate)
            {
                return;
            }

            _Validated = AppResourcesValidate(product);
            if (!_Validated) throw InvalidSign;
        }

        /// <summary>
        /// Returns the MD5 of the ASCII bytes of input as 32 lowercase hex characters; non-ASCII
        /// characters become '?' before hashing. Callers keep only the first 8.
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
                foreach (byte t in hashBytes)
                {
                    sb.Append(t.ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Log(LogType.error, ex.ToString());
                if (ExposeExceptions)
                {
                    throw;
                }
                return null;
            }
        }

        /// <summary>
        /// Compares the two signature strings from CalculateSign ordinally; a mismatch is logged
        /// and gives false instead of throwing, and product appears only in the log message.
        /// </summary>
        private bool AppResourcesValidate(string product)
        {
            bool result = false;
            try
            {
                if (String.Compare(_RealSignApp, _StoredSignApp, StringComparison.Ordinal) == 0)
                {
                    result = true;
                }
                else
                {
                    throw new Exception("App sign is invalid for file:" + AppResourceFile(product) + ". Product:" + product);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.error, ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Hashes toSign with MD5, turns the digest into a big integer, passes it through its hex
        /// string, raises it to the fixed exponent modulo the fixed modulus and returns the result
        /// as hex. The result is compared as a string with the Signature node, so its exact hex
        /// form matters.
        /// </summary>
        private static string GetSign(string toSign)
        {
            BigInteger hexExp = new BigInteger("401820932913502514928474837621084165508083510176407985315828561916278820251050954698045339310565291501933975666351839926185377673425318265404021878396059", 10);
            BigInteger hexCounter = new BigInteger("516629233903484192664551095799928192265118835238011528138217170230794466872344152906090774116881751673263621780075689749812863015204099881168775901793839", 10);

            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] data = md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(toSign));
            BigInteger d0 = new BigInteger(data);
            string hex1 = d0.ToHexString();

            BigInteger d1 = new BigInteger(hex1, 16);
            d0 = d1.modPow(hexExp, hexCounter);
            return d0.ToHexString();
        }
        /// <summary>
        /// Evaluates resource as an XPath below a section root chosen by its first segment, and any
        /// other first segment fails. With count true it returns the number of matches as text, and
        /// any failure returns "0". Otherwise one match returns its InnerXml and no match throws
        /// ResourceDoesNotExist. Example: for product esr, "App/CompanyName" reads
        /// /esr/Signed/Localization/en/App/CompanyName.
        /// </summary>
        private string ReadResource(string product, string resource, bool xml, bool count)
        {
            string XmlRoot = "";
            try
            {
                // Reading another product swaps XmlDocApp and XmlDocUser to that product's
                // documents; they are loaded again for CurrentProduct before the result is
                // returned.
                if (product != CurrentProduct)
                {
                    LoadXmlDocuments(product);
                }
                string section = resource.Split('/')[0];
                XmlDocument xmlSource;
                switch (section)
                {
                    case "App":
                        xmlSource = XmlDocApp;
                        XmlRoot = "/" + product + "/Signed/Localization/" + CurrentLanguage;
                        break;
                    case "User":
                        if (!File.Exists(UserResourceFile(product)))
                        {
                            UserResourcesValidate(true);
                        }
                        xmlSource = XmlDocUser;
                        XmlRoot = "/" + product;
                        break;

                    default:
                        throw ResourceDoesNotExist;
                }
                XmlNode productxml = xmlSource.SelectSingleNode(XmlRoot);
                // A missing section root reads as "0", for counts and for values alike.
                if (productxml == null)
                {
                    return "0";
                }
                string Result = "";
                XmlNodeList ldaList = productxml.SelectNodes(resource);
                if (count)
                {
                    return ldaList.Count.ToString(CultureInfo.InvariantCulture);
                }
                switch (ldaList.Count)
                {
                    case 0:
                        throw ResourceDoesNotExist;
                    case 1:
                        Result = ldaList[0].InnerXml;
                        break;
                    default:
                        // With several matches each keeps its own tags, so the caller gets an XML
                        // fragment instead of plain text.
                        Result = ldaList.Cast<XmlNode>()
                                        .Aggregate(Result, (current, n) => current + n.OuterXml);
                        break;
                }
                if (xml == false)
                {
                    // Unescapes &gt; and &lt; before &amp;, so a literal "&amp;lt;" comes out as
                    // "&lt;" and not "<".
                    Result = Result.Replace("&gt;", ">");
                    Result = Result.Replace("&lt;", "<");
                    Result = Result.Replace("&amp;", "&");
                }
                if (product != CurrentProduct)
                {
                    LoadXmlDocuments();
                }
                return Result;
            }

            catch (Exception ex)
            {
                if (count)
                {
                    return "0";
                }
                Log(product, LogType.error, "ReadResource(, " + XmlRoot + ", " + resource + ") has failed. " + ex.Message);
                // InvalidSign is rethrown unchanged so a signature failure is not reported as a
                // missing resource; every other error becomes ResourceDoesNotExist.
                if (ex == InvalidSign)
                {
                    throw ex;
                }
                throw ResourceDoesNotExist;
            }
        }
        private void LoadXmlDocuments()
        {
            LoadXmlDocuments(CurrentProduct);
        }

        /// <summary>
        /// The application document always comes from esr.xml in the working directory, whatever
        /// product is passed. It is loaded and validated first. The user file is then created if
        /// absent and loaded under the same check. Any failure is logged and surfaces as
        /// InvalidSign.
        /// </summary>
        private void LoadXmlDocuments(string product)
        {
            try
            {
                LoadDocument("esr.xml", true, product);
                XmlDocApp = _XmlDoc;

                if (!File.Exists(UserResourceFile(product)))
                {
                    UserResourcesValidate(product, true);
                }

                LoadDocument(UserResourceFile(product), true, product);
                XmlDocUser = _XmlDoc;
            }
            catch (Exception ex)
            {
                Log(product, LogType.error, "LoadXmlDocuments has failed. " + ex.Message + " " + ex.StackTrace);
                throw InvalidSign;
            }
        }
        private void CalculateSign(bool overwrite)
        {
            CalculateSign(CurrentProduct, overwrite);
        }
        /// <summary>
        /// Reads esr.xml and signs the InnerXml of /product/Signed with GetSign. Only when
        /// overwrite is true does it store that result together with the InnerXml of
        /// /product/Signature. Without a Signed node it returns and leaves both fields as they
        /// were. A null or empty product or a missing esr.xml throws XmlNotFoundException.
        /// </summary>
        private void CalculateSign(string product, bool overwrite)
        {
            try
            {
                if (string.IsNullOrEmpty(product) || !File.Exists("esr.xml"))
                {
                    throw XmlNotFoundException;
                }

                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.Load("esr.xml");

                string signedXpath = "/" + product + "/Signed";
                XmlNode node = xml.SelectSingleNode(signedXpath);
                if (node == null)
                {
                    return;
                }
                string toSign = node.InnerXml;

                string sourceXpath = "/" + product + "/Signature";
                node = xml.SelectSingleNode(sourceXpath);

                string theSign = GetSign(toSign);

                if (!overwrite)
                {
                    return;
                }
                _StoredSignApp = node.InnerXml;
                _RealSignApp = theSign;
            }
            catch (Exception ex)
            {
                Log(LogType.error, string.Format("CalculateSign failed: " + ex.Message));
                throw;
            }
        }
        /// <summary>
        /// Treats another product's resource file as valid when it loads, has a root element named
        /// after the product and the stored and computed signatures from CalculateSign match; any
        /// exception counts as invalid.
        /// </summary>
        private bool IsResourcesValid(string product)
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                xml.Load(AppResourceFile(product));
                string signedXpath = product;
                XmlNode node = xml.SelectSingleNode(signedXpath);
                return node != null && AppResourcesValidate(product);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A directory holds the product when it contains product.xml and either product.exe or
        /// product_ug.exe. cfgPath is already rooted when directory is, and Path.Combine then
        /// returns it unchanged.
        /// </summary>
        static bool DetectProductByExe(string directory, string product)
        {
            string exeWPath = product + ".exe"; // without update
            string exeWUPath = product + "_ug.exe"; // with update
            string cfgPath = directory + Path.DirectorySeparatorChar + product + resourceFileExtension;

            return (File.Exists(Path.Combine(directory, exeWPath)) && File.Exists(Path.Combine(directory, cfgPath)))
                || (File.Exists(Path.Combine(directory, exeWUPath)) && File.Exists(Path.Combine(directory, cfgPath)));
        }

        /// <summary>
        /// Until a log file is set, the root is roaming application data plus CompanyShortName,
        /// created on demand; afterwards it is the directory of the current log file.
        /// </summary>
        private string GetLogRoot()
        {
            string Path;
            if (String.IsNullOrEmpty(logFile))
            {
                Path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                if (!Path.EndsWith("\\"))
                {
                    Path += "\\";
                }
                Path += CompanyShortName;
                System.IO.Directory.CreateDirectory(Path);
            }
            else
            {
                Path = System.IO.Path.GetDirectoryName(logFile);
            }
            return Path;
        }
        private string GetLogFolder()
        {
            return GetLogFolder(CurrentProduct);
        }

        /// <summary>
        /// A non-empty App/ProductHandle of the current product replaces the product name when the
        /// log folder is built.
        /// </summary>
        private string GetProduct(string product)
        {
            string Result = Resource("App/ProductHandle", "");
            if (Result != "")
            {
                return Result;
            }
            return product;
        }
        /// <summary>
        /// Before logFile is set this gives &lt;root&gt;\&lt;product handle&gt;\Logs; afterwards it
        /// gives the log file's own directory. Trailing backslashes are removed and the folder is
        /// created.
        /// </summary>
        private string GetLogFolder(string product)
        {
            string Path = GetLogRoot();
            if (!Path.EndsWith("\\"))
            {
                Path += "\\";
            }
            if (String.IsNullOrEmpty(logFile))
            {
                Path += GetProduct(product);
                Path += "\\Logs";
            }
            if (Path.EndsWith("\\"))
            {
                Path = Path.Remove(Path.Length - 1);
            }
            System.IO.Directory.CreateDirectory(Path);
            return Path;
        }
        private void SetLogPath()
        {
            // logFile is still null on the first call, so the folder comes from the product
            // handle; the file is log.xml inside it.
            logFile = GetLogFolder() + System.IO.Path.DirectorySeparatorChar + logFileName;
            LoadLogFile();
        }
        /// <summary>
        /// Reuses the static writers when they are already open for this path. A new file gets an
        /// XML declaration, a stylesheet instruction and an opening Log element. Entries are
        /// appended after that, and the Log element is not closed here.
        /// </summary>
        private void LoadLogFile()
        {
            try
            {
                if (s != null && logPath == logFile)
                {
                    return;
                }
                if (!File.Exists(logFile))
                {
                    if (!Directory.Exists(Path.GetDirectoryName(logFile)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(logFile));
                    }
                    string logHeader = "{0}\n{1}\n{2}\n";
                    logHeader = string.Format(logHeader, "<?xml version=\"1.0\" encoding=\"utf-8\" ?>",
                        "<?xml-stylesheet type=\"text/xsl\" href=\"orlogstyle.xsl\"?>", "<Log>");
                    File.AppendAllText(logFile, logHeader);
                }
                // Append mode, so entries follow the header or entries from earlier runs.
                s = new StreamWriter(logFile, true);
                xtw = new XmlTextWriter(s);
                logPath = logFile;
            }
            catch (Exception ex)
            {
                Log(LogType.error, "[Installation] LoadLogFile Error " + ex.Message + " " + ex.StackTrace);
            }
        }

        enum LogType
        {
            error,
            warning
        }

        /// <summary>
        /// Adds up the sizes of all non-.dmp files below the log folder. Above the limit it deletes
        /// every one of them and then removes each subfolder with no .dmp file anywhere beneath it.
        /// Errors on single files or folders are logged and skipped.
        /// </summary>
        private void CheckLogSize()
        {
            var path = GetLogFolder();
            string[] logFilesArr = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
            var logsSize = (long)0;
            foreach (var logFile in logFilesArr)
            {
                try
                {
                    if (Path.GetExtension(logFile) == ".dmp")
                    {
                        continue;
                    }
                    FileInfo info = new FileInfo(logFile);
                    logsSize += info.Length;
                }
                catch (Exception e)
                {
                    Log(LogType.error, "[Installation] CheckLogSize Error " + e.Message + " " + e.StackTrace);
                }
            }
            // Integer division truncates: 200.9 MB gives 200 and nothing is deleted. Dump files
            // are excluded, so 150 MB of logs next to a 500 MB dump also stays.
            if (logsSize / 1024L / 1024L <= 200L)
            {
                return;
            }
            foreach (var logFile in logFilesArr)
            {
                try
                {
                    if (Path.GetExtension(logFile) == ".dmp")
                    {
                        continue;
                    }
                    FileInfo info = new FileInfo(logFile);
                    info.Delete();
                }
                catch (Exception e)
                {
                    Log(LogType.error, "[Installation] CheckLogSize Error " + e.Message + " " + e.StackTrace);
                }
            }
            // Folders are listed after the files are deleted; a parent removed earlier also takes
            // its children, which is why existence is checked again.
            var logDirArr = Directory.GetDirectories(path, "*.*", SearchOption.AllDirectories);
            foreach (var logDir in logDirArr)
            {
                try
                {
                    if (!Directory.Exists(logDir))
                    {
                        continue;
                    }
                    var info = new DirectoryInfo(logDir);
                    var files = info.GetFiles("*.*", SearchOption.AllDirectories);
                    var isEmpty = true;
                    // The loop only detects whether any .dmp file exists beneath the folder; a
                    // folder holding one is kept.
                    foreach (var _info in files.Where(_info => Path.GetExtension(_info.Name) == ".dmp"))
                    {
                        isEmpty = false;
                    }
                    if (isEmpty)
                    {
                        info.Delete(true);
                    }
                }
                catch (Exception e)
                {
                    Log(LogType.error, "[Installation] CheckLogSize Error " + e.Message + " " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns the first subdirectory of the installation root that DetectProductByExe accepts
        /// for product, or else &lt;root&gt;\product whether or not it exists.
        /// </summary>
        private string ProductPath(string product)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(InstallationRoot);
                DirectoryInfo[] diArr = di.GetDirectories();

                foreach (DirectoryInfo productDir in diArr.Where(productDir => DetectProductByExe(productDir.FullName, product)))
                {
                    return productDir.FullName;
                }

                return InstallationRoot + System.IO.Path.DirectorySeparatorChar + product;
            }
            catch (Exception ex)
            {
                Log(LogType.error, ex.ToString());
                if (ExposeExceptions)
                {
                    throw;
                }
                return null;
            }
        }

        /// <summary>
        /// Under a lock, appends an Entry element with time, product, type and message. The time
        /// has no date and uses the 12-hour hh format. Errors flush at once, and other entries
        /// flush every fifth time, counted by the shared logCount. IOExceptions are always
        /// swallowed, even when ExposeExceptions is true.
        /// </summary>
        private void Log(String product, LogType logType, String message)
        {
            try
            {
                lock (thisLock)
                {
                    if (xtw == null)
                    {
                        return;
                    }
                    xtw.WriteStartElement("Entry");
                    xtw.WriteElementString("Time", DateTime.Now.ToString("hh:mm:ss.fff"));
                    xtw.WriteElementString("Product", product);
                    xtw.WriteElementString("LogType", logType.ToString());
                    xtw.WriteElementString("Message", message);
                    xtw.WriteEndElement();
                    // The newline after each entry keeps one entry per line in the file.
                    xtw.WriteString("\n");
                    // always flush on error
                    if (logCount == 4 || logType == LogType.error)
                    {
                        xtw.Flush();
                        logCount = 0;
                    }
                    else
                    {
                        logCount++;
                    }
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (Exception)
            {
                if (ExposeExceptions)
                {
                    throw;
                }
            }
        }

        private void Log(LogType logType, String message)
        {
            Log(CurrentProduct, logType, message);
        }

        /// <summary>
        /// The product's own resource file: product.xml inside the folder chosen by ProductPath.
        /// </summary>
        private string AppResourceFile(string product)
        {
            return Path.Combine(ProductPath(product), product + resourceFileExtension);
        }

        /// <summary>
        /// Checks for the resource by count first, so a missing resource returns defaultvalue
        /// without logging. The current product is read directly, and another product only when its
        /// file passes IsResourcesValid. InvalidSign always propagates. ResourceDoesNotExist
        /// becomes defaultvalue unless that default is the ResourceDefaultException marker; then it
        /// is logged and rethrown when ExposeExceptions is true.
        /// </summary>
        private string Resource(string product, string resource, string defaultvalue)
        {
            try
            {
                if (ResourceExists(product, resource) <= 0)
                {
                    return defaultvalue;
                }
                if (product == CurrentProduct)
                {
                    return ReadResource(product, resource, false, false);
                }
                return !IsResourcesValid(product) ? defaultvalue : ReadResource(product, resource, false, false);
            }
            catch (Exception ex)
            {
                if (ex == InvalidSign)
                {
                    throw ex;
                }
                if (ex == ResourceDoesNotExist && defaultvalue != ResourceDefaultException)
                {
                    return defaultvalue;
                }
                else
                {
                    Log(LogType.error, ex.ToString());
                    if (ExposeExceptions)
                    {
                        throw;
                    }
                    return defaultvalue;
                }
            }
        }
        /// <summary>
        /// Always reads CurrentProduct; for example Resource("User/NormalTermination", "1") returns
        /// "1" when the user document has no such node.
        /// </summary>
        public string Resource(string resource, string defaultvalue)
        {
            return Resource(CurrentProduct, resource, defaultvalue);
        }

        /// <summary>
        /// Returns the number of matches; in count mode ReadResource turns every failure into "0".
        /// </summary>
        private int ResourceExists(string product, string resource)
        {
            return Convert.ToInt32(ReadResource(product, resource, false, true));
        }

        /// <summary>
        /// Prefers &lt;UserResourceRoot&gt;\product\product.xml. Failing that, it tries a location
        /// directly under common application data whose name hashes the full installation root as
        /// written, not the lowercased folder name. If neither exists it returns the first path,
        /// which callers then create.
        /// </summary>
        string UserResourceFile(string product)
        {
            string rootUserResourceFile = UserResourceRoot + Path.DirectorySeparatorChar + product + Path.DirectorySeparatorChar + product + resourceFileExtension;
            if (File.Exists(rootUserResourceFile))
            {
                return rootUserResourceFile;
            }

            //look in compatibility folder
            string oldFolderHash = (InstallationFolder == "" ? "" : InstallationFolder + ".") + CreateMD5Hash(InstallationRoot).Substring(0, 8);
            string oldUserResourceRoot = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + oldFolderHash;
            string compatUserResourceFile = oldUserResourceRoot + Path.DirectorySeparatorChar + product + Path.DirectorySeparatorChar + product + resourceFileExtension;
            if (File.Exists(compatUserResourceFile))
            {
                return compatUserResourceFile;
            }

            return rootUserResourceFile;
        }

        string GetInvalidSignMessage()
        {
            return InvalidSign.Message;
        }
        /// <summary>
        /// Static and compared by reference throughout the class; the constructor replaces it with
        /// a new instance.
        /// </summary>
        static Exception InvalidSign = new Exception("The program was unable to load required XML data. \nPlease, contact our support team at http://www.support-portal.example/customer-support/");

        /// <summary>
        /// Does nothing when reset is false. With reset true it clones the Signed/User node of the
        /// product resource file, replaces the root's content with that clone and saves the result
        /// as the user file. For product esr, /esr/Signed/User/NormalTermination becomes
        /// /esr/User/NormalTermination, which ReadResource finds from root /esr. A missing product
        /// file only logs a warning, and a missing Signed/User node throws InvalidSign.
        /// </summary>
        void UserResourcesValidate(string product, bool reset)
        {
            try
            {
                if (File.Exists(UserResourceFile(product)) && !reset)
                {
                    return;
                }

                if (!reset)
                {
                    return;
                }

                XmlDocument xmlApp = new XmlDocument();
                xmlApp.XmlResolver = null;
                string pathApp = AppResourceFile(product);
                if (!File.Exists(pathApp))
                {
                    Log(LogType.warning, "User resource validate: Path not found:" + pathApp);
                    return;
                }
                xmlApp.Load(pathApp);
                string signedXpath = "/" + product + "/Signed/User";
                XmlNode nodeSource = xmlApp.SelectSingleNode(signedXpath);
                if (nodeSource == null) throw InvalidSign;
                XmlNode userNode = nodeSource.Clone();

                XmlNode userApp = xmlApp.SelectSingleNode(product);
                userApp.InnerXml = "";
                userApp.AppendChild(userNode);
                string directory = UserResourceRoot + Path.DirectorySeparatorChar + product;
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                string fileUser = UserResourceFile(product);
                bool fileExists = File.Exists(fileUser);
                xmlApp.Save(fileUser);
                // Only a newly created file gets a rule giving Everyone modify rights; if that
                // fails, the error is logged and the method carries on.
                if (!fileExists)
                {
                    try
                    {
                        System.Security.AccessControl.FileSecurity fSecurity = File.GetAccessControl(fileUser);
                        fSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("Everyone",
                        System.Security.AccessControl.FileSystemRights.Modify,
                        System.Security.AccessControl.AccessControlType.Allow));

                        File.SetAccessControl(fileUser, fSecurity);
                    }
                    catch (Exception ex)
                    {
                        Log(LogType.error, "[Installation] UserResourcesValidate Error " + ex.Message + " " + ex.StackTrace);
                    }
                }
                // XmlDocUser takes the rebuilt document as it was saved.
                XmlDocUser = xmlApp;
            }
            catch (Exception ex)
            {
                Log(LogType.error, ex.Message + " " + ex.StackTrace);
                if (ex == InvalidSign)
                {
                    throw ex;
                }
                if (ExposeExceptions)
                {
                    throw;
                }
            }
        }
        void UserResourcesValidate(bool reset)
        {
            UserResourcesValidate(CurrentProduct, reset);
        }
    }
}
