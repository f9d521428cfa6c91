/*
 * Rewrites a file's Windows access control list (ACL) by granting full control to one account or
 * by turning every listed account's rights into read-only or full control, and separately clears
 * the read-only attribute through Win32 calls. Each ACL method reads the full security descriptor,
 * replaces allow rules, turns off inheritance while copying inherited rules as explicit ones, and
 * writes the descriptor back in one call. Any failure is wrapped in an exception whose message
 * joins an error code to the file name with "|^|", keeping the original as the inner exception.
 */
namespace Lannoto.Base.IO {
    using Lannoto.Base.Errors;
    using System;
    using System.ComponentModel;
    using System.Security.AccessControl;
    using System.Security.Principal;

    public static class AccessSecurity {
        /// <summary>
        /// Replaces each rule for idRef with one full-control allow rule, or adds such a rule when
        /// no rule matches. With setOwner set, the account also becomes the owner.
        /// </summary>
        private static void GrantAccess(string fileName, bool setOwner, IdentityReference idRef) {
            if (idRef == null) {
                throw new ArgumentNullException("idRef");
            }
            try {
                FileSecurity fileSecurity = new FileSecurity(fileName, AccessControlSections.All);
                bool isModified = false;

                // Both explicit and inherited rules are read as account names. The comparison is
                // by name and ignores case, so idRef must be an NTAccount for a match to be found.
                foreach (FileSystemAccessRule accessRule in fileSecurity.GetAccessRules(true, true, typeof(NTAccount))) {
                    if (idRef.Value.ToUpper() == accessRule.IdentityReference.Value.ToUpper()) {
                        isModified = true;
                        fileSecurity.RemoveAccessRule(accessRule);
                        fileSecurity.AddAccessRule(new FileSystemAccessRule(accessRule.IdentityReference, FileSystemRights.FullControl, AccessControlType.Allow));
                    }
                }
                if (!isModified) {
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(idRef, FileSystemRights.FullControl, AccessControlType.Allow));
                }
                // This blocks inheritance from the parent while keeping the inherited rules as
                // explicit copies, so later changes on the parent no longer reach this file.
                fileSecurity.SetAccessRuleProtection(true, true);
                if (setOwner) {
                    fileSecurity.SetOwner(idRef);
                }
                System.IO.File.SetAccessControl(fileName, fileSecurity);
            } catch (Exception ex) {
                throw new Exception("ALTERR_BASE_FILEOP_428|^|" + fileName, ex);
            }
        }

        /// <summary>
        /// When systemUser is true, LocalSystem is granted first and the current user is granted
        /// afterwards. If ownership is requested, the current user ends up as owner because it is
        /// set last.
        /// </summary>
        public static void GrantAccess(string fileName, bool setOwner, bool systemUser) {
            if (systemUser) {
                GrantAccess(fileName, setOwner, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount)));
            }

            GrantAccess(fileName, setOwner, WindowsIdentity.GetCurrent().User.Translate(typeof(NTAccount)));
        }

        /// <summary>
        /// Every rule, allow or deny, becomes an allow rule with only Read rights for the same
        /// account, and LocalSystem becomes the owner.
        /// </summary>
        public static void SetReadOnly(string fileName) {
            try {
                FileSecurity fileSecurity = new FileSecurity(fileName, AccessControlSections.All);

                foreach (FileSystemAccessRule fileSystemAccessRule in fileSecurity.GetAccessRules(true, true, typeof(NTAccount))) {
                    fileSecurity.RemoveAccessRule(fileSystemAccessRule);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(fileSystemAccessRule.IdentityReference, FileSystemRights.Read, AccessControlType.Allow));
                }

                fileSecurity.SetAccessRuleProtection(true, true);
                fileSecurity.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount)));
                System.IO.File.SetAccessControl(fileName, fileSecurity);
            } catch (Exception ex) {
                throw new Exception("ALTERR_BASE_FILEOP_429|^|" + fileName, ex);
            }
        }

        /// <summary>
        /// Works like SetReadOnly but gives each listed account full control and leaves the owner
        /// unchanged.
        /// </summary>
        public static void UnsetReadOnly(string fileName) {
            try {
                FileSecurity fileSecurity = new FileSecurity(fileName, AccessControlSections.All);

                foreach (FileSystemAccessRule fileSystemAccessRule in fileSecurity.GetAccessRules(true, true, typeof(NTAccount))) {
                    fileSecurity.RemoveAccessRule(fileSystemAccessRule);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(fileSystemAccessRule.IdentityReference, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                fileSecurity.SetAccessRuleProtection(true, true);
                System.IO.File.SetAccessControl(fileName, fileSecurity);
            } catch (Exception ex) {
                throw new Exception("ALTERR_BASE_FILEOP_430|^|" + fileName, ex);
            }
        }

        public static void UnsetReadOnlyWin32(string fileName) {
            try {
                fileName = fileName.SafePath();

                int win32attrs = FileOp.GetFileAttributes(fileName);
                // The mask keeps the low 16 bits except bit 0, the read-only flag. For example,
                // 0x21 (archive plus read-only) becomes 0x20.
                FileOp.SetFileAttributes(fileName, (uint) (win32attrs & 0xFFFE));
            } catch (Win32Exception win32ex) {
                throw new Exception("ALTERR_BASE_FILEOP_876|^|" + fileName, new Exception(Win32Error.NormalizeException(win32ex)));
            } catch (Exception ex) {
                throw new Exception("ALTERR_BASE_FILEOP_877|^|" + fileName, ex);
            }
        }
    }
}
