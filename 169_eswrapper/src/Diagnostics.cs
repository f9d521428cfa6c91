/*
 * Runs a connection self-test for one mailbox and turns the outcome into a list of display tokens.
 * GetDiagnostics copies the connection parameters into a DiagnosticsInfo, then searches Active
 * Directory for a user with the matching mailbox GUID and tries to connect to the mailbox, setting
 * a success flag after each step. Any exception ends the checks, and its message is kept.
 * GetString then walks the flags in order, adding one token per check and stopping with an error
 * token at the first check that failed.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Principal;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;
using System.Web;
using System.Xml.XPath;
using eswrapper.xmlparser;

namespace eswrapper
{
    class Diagnostics 
    {
        public Diagnostics() { }

        /*******************************************************************/
        public List<string> GetDiagnostics(ConnectionParameters pars, ESWrapper mailbox)
        {
            // Declared outside the try so that the catch blocks and GetString still see the flags
            // and fields set before a failure.
            DiagnosticsInfo ci = new DiagnosticsInfo();

            try
            {
                Logger.WriteLine("*Getting Diagnostics*");
                Logger.WriteLine("GUID: " + pars.guid);

                ci.sMailboxGUID = pars.guid;
                ci.sUsername = pars.username;
                ci.sMbUsername = pars.mbUsername;
                ci.SMTP = pars.smtp;
                ci.sHost = pars.domain;
                ci.bUsingImpersonation = pars.bUseImpersonation;

                // With default credentials the report shows the identity the process runs as;
                // otherwise it shows the configured username.
                ci.sCurrentUser = pars.bUseDefaultCredentials ? WindowsIdentity.GetCurrent().Name : pars.username;
                
                // The Guid constructor throws FormatException for a malformed string, which
                // reaches the last catch before bADConnected is set.
                Guid guid = new Guid(pars.guid);
                string path = ESWUtils.GetDirectoryEntry().Path.ToString();

                // Set before the search, so a missing mailbox is reported as a lookup failure
                // rather than a connection failure.
                ci.bADConnected = true;
                Logger.WriteLine("aDE: " + path);

                DirectorySearcher search = new DirectorySearcher(path);
                string filter = "(&(objectClass=user)(msExchMailboxGuid=" + ESWUtils.GetADGuidString(pars.guid) + "))";

                search.Filter = filter;
                search.SearchScope = SearchScope.Subtree;
                search.PropertiesToLoad.Add("mail");
                search.PropertiesToLoad.Add("displayname");
                search.PropertiesToLoad.Add("samaccountname");

                // FindOne returns null when nothing matches; the EswFindMailboxException thrown
                // then derives from EswException, so the second catch handles it and bADConnected
                // stays true.
                SearchResult result = search.FindOne();
                if (result == null)
                {
                    throw new EswFindMailboxException("@@##RCanNotFindMailboxInADText@@");
                }
                ci.bADMailboxFound = true;

                Logger.WriteLine("username: " + pars.username);
                Logger.WriteLine("address: " + pars.smtp);
                Logger.WriteLine("domain: " + pars.domain);

                /****** Try to find mailbox in exchange *****/
                var address = mailbox.ConnectToMailbox(pars);
                if (address == null)
                {
                    throw new EswException("@@##RUnableToConnectToMailboxText@@");
                }
                // Both flags depend on one successful ConnectToMailbox call, because they are set
                // together.
                ci.bServerPinged = true;
                ci.bMailboxMatched = true;

            }
            catch (EswADException ex)
            {
                ci.bADConnected = false;
                ci.errMessage = ex.Message;
                Logger.WriteError(ex);
            }
            catch (EswException ex)
            {
                ci.errMessage = ex.Message;
                Logger.WriteError(ex);
            }
            catch (Exception ex)
            {
                ci.errMessage = ex.Message;
                Logger.WriteError(ex);
            }

            // Failures never propagate from here, because the caller always receives a report.
            return GetString(ci);
        }

        /*******************************************************************/
        private List<string> GetString(DiagnosticsInfo ci)
        {
            List<string> retval = new List<string>();

            try
            {
                retval.Add(string.Format("@@CurrentUserText|{0}@@", ci.sCurrentUser));
                retval.Add(string.Format("@@MailboxGUIDText|{0}@@", ci.sMailboxGUID));

                // Each flag is set only after its step succeeded, so the first flag that is still
                // false marks where the checks stopped.
                if (ci.bADConnected)
                {
                    retval.Add("@@ADConnectionText@@@@OkMsg@@");
                }
                else
                {
                    retval.Add("@@ADConnectionText@@@@##RFailText@@");
                    // The throw jumps straight to the catch, which skips every later check and
                    // appends the error message as the last entry.
                    throw new Exception();
                }


                if (ci.bADMailboxFound)
                {
                    retval.Add("@@MailboxFoundInADText@@@@YesMsg@@");
                }
                else
                {
                    retval.Add("@@MailboxFoundInADText@@@@##RNoMsg@@");
                    throw new Exception();
                }

                // Host and mailbox details are listed only after the mailbox was found in AD.
                retval.Add(string.Format("@@HostText|{0}@@", ci.sHost));
                retval.Add(string.Format("@@MailboxUsernameText|{0}@@", ci.sMbUsername));
                retval.Add(string.Format("@@MailboxSMTPText|{0}@@", ci.SMTP));

                if (ci.bMailboxMatched)
                {
                    retval.Add("@@MailboxFoundInES@@@@YesMsg@@");
                }
                else
                {
                    retval.Add("@@MailboxFoundInES@@@@##RNoMsg@@");
                    throw new Exception();
                }
            }
            catch (Exception )
            {
                // A message that already starts with "@" is appended raw after the prefix token;
                // other text is wrapped as a parameter, so "Timeout" becomes
                // "@@##RErrorMessageParamText|Timeout@@".
                if (!ci.errMessage.StartsWith("@"))
                {
                    retval.Add(string.Format("@@##RErrorMessageParamText|{0}@@", ci.errMessage));
                }
                else
                {
                    retval.Add("@@##RErrorMessageText@@" + ci.errMessage);
                }
            }

            return retval;
        }

    }
}
