/*
 * Creates, deletes and lists SMB shares through the WMI Win32_Share class. ShareFolder creates the
 * folder and the share, then, when a user is given, sets the share's access list to a single entry
 * for that user. DeleteShare finds a share by name and deletes it, and GetShareNames maps share
 * names to their paths. Failures are raised as exceptions whose message starts with an error code,
 * with the WMI status name as the inner exception.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.HostManagement;
using System.IO;
using System.Management;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Providers.HostManagement
{
    public class SmbProvider : ISmbProvider
    {
        #region Implementation of ISmbProvider

        public void ShareFolder(string folderPath, string shareName, string description, string user, string domain)
        {
            var cls = new ManagementClass("Win32_Share");

            ManagementBaseObject args = cls.GetMethodParameters("Create");

            args["Description"] = description;
            args["Name"] = shareName;
            args["Path"] = folderPath;
            args["Type"] = 0x0;

            // The folder is created before the share and stays in place if Create then fails. An
            // existing folder is reused.
            Directory.CreateDirectory(folderPath);

            ManagementBaseObject createPassword = cls.InvokeMethod("Create", args, null);

            var ret = (UInt32)createPassword.Properties["ReturnValue"].Value;
            // A non-zero ReturnValue is cast to SmbShareMethodStatus for the inner exception. The
            // outer message joins the code, folder path and share name with "|^|" separators.
            if(ret != 0)
                throw new Exception("ALTERR_SMB_005|^|" + folderPath + "|^|" + shareName, new Exception(((SmbShareMethodStatus)ret).ToString()));

            // put permission to a domain/user (or if no permission is sent, ignore the process)
            if (user != "")
            {
                //Creating Trustee
                var objTrustee = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
                // The trustee, ACE and security descriptor are filled in locally as WMI class
                // objects and reach the machine only as values in the SetShareInfo call below.
                objTrustee["Domain"] = domain;
                objTrustee["Name"] = user;

                //Creating ACE
                var objACE = new ManagementClass(new ManagementPath("Win32_Ace"), null);
                objACE["AccessMask"] = 2032127;
                objACE["AceFlags"] = 3;
                objACE["AceType"] = 0;
                objACE["Trustee"] = objTrustee;

                //ACE is ready so create Security Descriptor 
                ManagementClass objSecurityDescriptor = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
                objSecurityDescriptor["ControlFlags"] = 4;
                objSecurityDescriptor["DACL"] = new object[] { objACE };

                // Set the new security settings on the share
                var objShareSecSett = new ManagementObject(string.Format(@"root\cimv2:Win32_Share.Name='{0}'", shareName));
                // These are passed positionally in SetShareInfo's order: maximum allowed
                // connections (int.MaxValue here), description, and the security descriptor.
                object[] mPs = { int.MaxValue, description, objSecurityDescriptor };
                // The share already exists at this point, so a failure here throws with the share
                // created but without the requested permissions.
                var outParams = Convert.ToUInt32(objShareSecSett.InvokeMethod("SetShareInfo", mPs));
                if (outParams != 0)
                {
                    throw new Exception(@"Unable to delete share: Error = " + ((SmbShareMethodStatus)outParams));
                }
            }
        }

        /// <summary>
        /// Enumerates every share on the machine and deletes the first one whose Name matches
        /// exactly, which is an ordinal, case-sensitive comparison. A non-zero Delete result throws
        /// ALTERR_SMB_007. A name that matches no share throws ALTERR_SMB_009 with that name.
        /// </summary>
        public void DeleteShare(string shareName)
        {
            var shareClass = new ManagementClass(@"Win32_Share");
            bool shareNameFound = false;
            foreach (ManagementObject share in shareClass.GetInstances())
            {
                if (share["Name"].ToString() == shareName)
                {
                    shareNameFound = true;
                    UInt32 returnCode = Convert.ToUInt32(share.InvokeMethod(@"Delete", new object[]{}));
                    if (returnCode != 0)
                    {
                        throw new Exception("ALTERR_SMB_007", new Exception(((SmbShareMethodStatus)returnCode).ToString()));
                    }

                    break;
                }
            }

            if (!shareNameFound)
            {
                throw new Exception("ALTERR_SMB_009|^|" + shareName);
            }
        }

        public Dictionary<string, string> GetShareNames()
        {
            var shareNameDtlsDict = new Dictionary<string, string>();
            // Query the Win32_Share class in the root\CIMV2 namespace
            using (var win32Share = new ManagementClass(@"Win32_Share"))
            {
                using (var win32ComputerSystem = new ManagementClass("Win32_computersystem"))
                {
                    foreach (ManagementObject mgo in win32ComputerSystem.GetInstances())
                    {
                        string hostName = mgo["Name"].ToString();
                    }

                    // Get all the shares
                    foreach (ManagementObject shareDetails in win32Share.GetInstances())
                    {
                        // If two instances report the same name, the first path seen is kept, and
                        // later ones are skipped instead of making Add throw.
                        if (!shareNameDtlsDict.ContainsKey(shareDetails["Name"].ToString()))
                        {
                            shareNameDtlsDict.Add(shareDetails["Name"].ToString(), shareDetails["Path"].ToString());
                        }
                    }
                }
            }

            return shareNameDtlsDict;
        }

        #endregion
    }
}
