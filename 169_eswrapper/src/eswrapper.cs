/*
 * Provides shared data holders and static helpers for an Exchange Web Services wrapper: connection
 * settings, a diagnostics record, and per-folder or per-item counts. The helpers find the Active
 * Directory root through RootDSE and format GUIDs as escaped byte strings. They also strip domains
 * from account names and addresses, resolve host IPs, and pick extended properties by tag or id.
 * ReplaceImgLinks scans HTML for inline cid images and calls SaveAttachment for each matching file
 * attachment, rewriting a link only when that save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;

using System.Xml.Schema;

using eswrapper.ExchangeWebServices;
using eswrapper.xmlparser;

using AsyncClient.DataTypes.Full;
using AsyncClient.DataTypes.Enums;

namespace eswrapper
{
   #region ConnectionParameters
   /// <summary>
   /// Holds connection parameters which can be combined into several possible constructors.
   /// </summary>
   public class ConnectionParameters
   {
       /// <summary>
       /// Starts with every credential field null and both flags false, yet IsConnected begins as
       /// true.
       /// </summary>
       public ConnectionParameters()
       {
           domain = null;
           username = null;
           mbUsername = null;
           password = null;
           smtp = null;
           bUseDefaultCredentials = false;
           bUseImpersonation = false;
           guid = null;
           IsConnected = true;
       }
       public bool IsConnected { get; set; }

       public string guid { get; set; }

       public string domain { get; set; }

       public string username { get; set; }

       public string mbUsername { get; set; }

       public string password { get; set; }

       public string smtp { get; set; }

       public bool bUseDefaultCredentials { get; set; }

       public bool bUseImpersonation { get; set; }
   }
   #endregion

      #region DiagnosticsInfo
   /// <summary>
   /// A structure containing results from PingImpersonation() and BeginImpersonation()
   /// </summary>
   public class DiagnosticsInfo
   {
      public string sMailboxGUID = null;
      public string sCurrentUser = null;
      public string sHost = null;

      public bool bADConnected = false;
      public bool bADMailboxFound = false;
      public bool bServerPinged = false;
      public string impersonationLevel = null;
      public bool bMailboxMatched = false;

      public string sMbUsername = null;
      public string sUsername = null;

      public string SMTP = null;
      public bool bUsingImpersonation = false;
      public string errMessage = null;

      #region Constructors
      /// <summary>
      /// Sets each field to the same value its initializer already gives, so a new instance has all
      /// strings null and all flags false.
      /// </summary>
      public DiagnosticsInfo()
      {
         sMailboxGUID = null;
         sCurrentUser = null;
         sHost = null;

         bADConnected = false;
         bADMailboxFound = false;
         bServerPinged = false;
         impersonationLevel = null;
         bMailboxMatched = false;

         sMbUsername = null;
         sUsername = null;

         SMTP = null;
         bUsingImpersonation = false;

         errMessage = null;
      }
      #endregion
   }
   #endregion

   /// <summary>
   /// Holds info about used entities (folder or item): name of item or folder, number of items and folders.
   /// </summary>
   public class EntityInfo
   {
      public EntityInfo() : base() { }

      /// <summary>
      /// Item and folder counts default to 0 when the caller leaves them out.
      /// </summary>
      public EntityInfo(ulong idObj, ulong idParent, ulong idMailbox, string idEWS, string name, int cntItem = 0, int cntFolder = 0)
      {
         // The nested initializer Parent = { Id = idParent } assigns Id on the Parent object that
         // ObjId already holds and does not create one, so Parent must be non-null once ObjId is
         // constructed.
         ID = new ObjId() { Id = idObj, Parent = { Id = idParent }, RootId = idMailbox, EWSid = idEWS };
         this.name = name;
         itemCnt = cntItem;
         folderCnt = cntFolder;
      }

      public ObjId ID;
      public string name;
      public int itemCnt, folderCnt;
   }

   internal static class ESWUtils
   {
       /// <summary>
       /// Formats a GUID string as a backslash-escaped hex byte string; a malformed input makes the
       /// Guid constructor throw.
       /// </summary>
       public static string GetADGuidString(string guid)
       {
           string guidConverted = "";

           // Get byte array from given guid string
           System.Guid g = new Guid(guid);
           // ToByteArray puts the first three fields in little-endian order, so
           // "00112233-4455-6677-8899-aabbccddeeff" yields bytes 33 22 11 00 55 44 77 66 88 99 AA
           // BB CC DD EE FF.
           byte[] guidarray = g.ToByteArray();

           // Each of the 16 bytes becomes a backslash plus two uppercase hex digits, giving a
           // 48-character result such as \33\22\11\00.
           foreach(byte b in guidarray)
               guidConverted += "\\" + String.Format("{0:X2}", b);

           return guidConverted;
       }

       public static DirectoryEntry GetDirectoryEntry()
       {
           try
           {
               // Get Current Domain on Network server
               DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
               string domainName = (string)rootDSE.Properties["defaultNamingContext"][0];

               DirectoryEntry dirEntry = new DirectoryEntry();             
               dirEntry.Path = "LDAP://" + domainName;
               dirEntry.AuthenticationType = AuthenticationTypes.Secure;           

               return dirEntry;
           }
           catch (Exception e)
           {
               // Any directory failure is rethrown as EswADException, with the original exception
               // kept as the inner exception.
               throw new EswADException(e.Message, e);
           }
       }

       public static string GetCurrentUsername()
       {
           // Get Current Username (NT Username)
           string NTUsername = WindowsIdentity.GetCurrent().Name;
           NTUsername = NTUsername.Substring(NTUsername.LastIndexOf('\\') + 1);
           
           return NTUsername;
       }

      public static string GetNameFromAddress(string address)
      {
         if (address == null)
            return null;

         int nameEndIndex = address.IndexOf('@');
         string nameFromAddr = "";
         // Only an '@' after the first character splits the string: "a@b" gives "a", while "@b" or
         // "ab" is returned unchanged.
         if (nameEndIndex > 0)
             nameFromAddr = address.Substring(0, nameEndIndex);
         else
             nameFromAddr = address;
         return nameFromAddr;
      }

      /// <summary>
      /// Get the IP address of the current computer.
      /// A list of available IP addresses is generated; the first valid IPv4 address is returned.
      /// </summary>
      /// <returns>IP address of current computer or "?".</returns>
      public static string GetLocalhostIP()
      {
         IPHostEntry hostnameEntry;
         string IPaddr = "?";

         // Nothing here is wrapped in try, so a name-resolution failure propagates to the caller
         // rather than yielding "?".
         hostnameEntry = Dns.GetHostEntry(Dns.GetHostName());

         foreach (IPAddress addr in hostnameEntry.AddressList)
         {
             if (addr.AddressFamily == AddressFamily.InterNetwork)
             {
                 // Return first IPv4 address
                 IPaddr = addr.ToString();
                 break;
             }
         }

         return IPaddr;
      }

      /// <summary>
      /// Get the IP address of a remote domain.
      /// (If "localhost" is specified as the domain parameter, the IP of this computer will be returned.)
      /// </summary>
      /// <returns>IP address of a domain or the domain itself, if the domain could not be pinged.</returns>
      public static string GetIPFromDomain(string domain)
      {
         if (string.IsNullOrEmpty(domain))
            throw new EswException("@@BadDomain@@");

         // The match ignores case, so "LOCALHOST" also returns this machine's first IPv4 address.
         if (domain.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return GetLocalhostIP();

         try
         {
            IPAddress[] addrs = Dns.GetHostAddresses(domain);
            // The first address is taken whatever its family, so it may be IPv6, unlike
            // GetLocalhostIP.
            return addrs[0].ToString();
         }
         catch(Exception ex)
         {
             // Any lookup failure, including an empty address list, is only traced, and the domain
             // text itself is returned.
             Trace.WriteLine(ex.Message);
             return domain;
         }
      }

      //returns null if there`s no such extProp
      public static ExtendedPropertyType GetExtendedPropertyByID(ExtendedPropertyType[] extProps, int ID)
      {
          if (extProps == null)
              return null;

          foreach (ExtendedPropertyType prop in extProps)
          {
              string hexStrID;
              if (prop.ExtendedFieldURI.PropertyTag != null)
              {
                  // A tag such as "0x1000" loses its two-character prefix and is parsed as hex,
                  // giving 4096.
                  hexStrID = prop.ExtendedFieldURI.PropertyTag.Substring(2);

                  // When a tag is present and differs, PropertyId is never consulted for that
                  // property.
                  if (Convert.ToInt32(hexStrID, 16) != ID)
                      continue;
                  return prop;
              }
              if (prop.ExtendedFieldURI.PropertyId == ID) 
              {
                  return prop;
              }
          }

          return null;
      }

      public static string ReplaceImgLinks(string htmlBody, List<AttachmentType> attachments)
      {
          if ((htmlBody == null) || (attachments == null) || (attachments.Count == 0))
              return htmlBody;

          // Keys file attachments by ContentId; two file attachments with the same ContentId make
          // Add throw.
          Dictionary<string, FileAttachmentType> attList=new Dictionary<string, FileAttachmentType>();

          foreach (var attachment in attachments)
          {
              if ((attachment is FileAttachmentType) && (!string.IsNullOrEmpty(attachment.ContentId)) && (attachment.ContentId != "unk"))
                  attList.Add(attachment.ContentId, attachment as FileAttachmentType);
          }

          // смена path на tempdir
          string tempPath = System.IO.Path.GetTempPath() + @"attachments\";

          string newLink = "src=\"file:///" + tempPath;
          string result = htmlBody;
          // error holds the offset where the next <img search begins.
          int start = 0, error = 0, from = 0, to = 0;

          // At most attachments.Count + 1 image tags are examined.
          for (int i = attachments.Count; i >= 0; --i)
          {
              //  <img
              start = result.IndexOf("<img", error);
              if (start < 0)
                  break;

              //2) src="cid:
              start = result.IndexOf("src=\"cid:", start);
              if (start < 1)
                  break;

              // 9 is the length of src="cid:, so from points at the first character of the content
              // id.
              from = start + 9;
              to = result.IndexOf('"', from);

              string guid = result.Substring(from, to - from);
              FileAttachmentType att;
              // Advancing to the closing quote lets the next pass move on even when this id is not
              // rewritten.
              error = to;

              if (attList.TryGetValue(guid, out att))
              {
                  if (att != null)
                  {
                      if (SaveAttachment(att, tempPath))
                      {

                          // Only images whose attachment saved are rewritten.
                          result = result.Remove(start, from - start);
                          result = result.Insert(start, newLink);
                          // Scanning resumes after the tag's closing "> sequence, and processing
                          // stops when none remains.
                          error = result.IndexOf("\">", start);
                          if (error < 0)
                              break;

                      }
                  }
              }
          }
          return result;
      }

      /// <summary>
      /// Matches names exactly and case-sensitively; an unknown or null name yields the enum value
      /// 0, even when no member has that value.
      /// </summary>
      public static T GetEnumByName<T>(string strValue)
      {
          foreach (var name in Enum.GetNames(typeof(T)))
          {
              if (strValue == name)
                  return (T)Enum.Parse(typeof(T), name);
          }

          return (T)Enum.ToObject(typeof(T), 0);
      }


      private static bool SaveAttachment(FileAttachmentType attachment, string path)
      {
          try
          {
              string basePath = Path.GetFullPath(path);
              // The trailing separator makes the prefix test below compare whole folder names, not
              // partial ones.
              if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                  basePath += Path.DirectorySeparatorChar;

              string filePath = Path.GetFullPath(Path.Combine(basePath, attachment.ContentId));
              // Rejects a ContentId that resolves outside the folder, for example through "..", or
              // one that resolves to the folder itself.
              if (!filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || filePath.Length <= basePath.Length)
              {
                  Trace.WriteLine("[ESW] Attachment content id does not name a file in the attachments folder");
                  return false;
              }

              // CreateDirectory does nothing if the folder exists, and WriteAllBytes replaces any
              // existing file with that name.
              Directory.CreateDirectory(path);
              File.WriteAllBytes(filePath, attachment.Content);

          }
          catch (Exception ex)
          {
              // Every failure is reduced to false, which makes ReplaceImgLinks leave that image's
              // cid link in place.
              Trace.WriteLine(ex.Message);
              return false;
          }

          return true;
      }
   }
}
