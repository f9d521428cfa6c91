/*
 * Defines the data sent with a notification and the settings that control notifications. It also
 * provides helpers that turn an SMTP password into a Base64 DES ciphertext and back. Notification
 * and its empty MessageNotification subclass are data-contract records.
 * NotificationProviderSettings holds plain and EventLog-prefixed flags for which outcomes are
 * reported, plus SMTP connection details. The string Encrypt and Decrypt overloads derive a DES
 * key and IV from a password and a fixed salt, then pass the bytes to the byte-array overloads. A
 * string encrypted here can only be read back through the matching Decrypt path with the same
 * password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Data.Notifications
{
    /// <summary>
    /// Adds no members of its own, so it carries exactly the fields of Notification.
    /// </summary>
    public class MessageNotification : Notification
    {
    }

    /// <summary>
    /// Only members marked DataMember take part in data-contract serialization; NotificationServers
    /// stays null until a caller assigns a list.
    /// </summary>
    [DataContract]
    public class Notification : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Body { get; set; }

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public string EventNumber { get; set; }

        [DataMember]
        public NotificationType NotificationType { get; set; }

        [DataMember]
        public JobType OperationType { get; set; }

        [DataMember]
        public List<NotificationServer> NotificationServers { get; set; }
    }

    /// <summary>
    /// Serializable marks the type for runtime serializers that work on fields, so those
    /// serializers use the private field names declared below.
    /// </summary>
    [Serializable()]
    public class NotificationProviderSettings
    {
        /// <summary>
        /// Copies the declared backing fields one at a time into a new instance. Each is a bool,
        /// int, DateTime or immutable string, so the copy shares no mutable state with the
        /// original. A field added later has to be listed here, or the clone keeps that field's
        /// default.
        /// </summary>
        public NotificationProviderSettings DeepClone()
        {
            NotificationProviderSettings lDeepClone = new NotificationProviderSettings();
            lDeepClone.notifySuccess = notifySuccess;
            lDeepClone.notifyFailure = notifyFailure;
            lDeepClone.notifyRestoreSuccess = notifyRestoreSuccess;
            lDeepClone.notifyRestoreWarnings = notifyRestoreWarnings;
            lDeepClone.notifyRestoreFailure = notifyRestoreFailure;

            lDeepClone.eventLogNotifySuccess = eventLogNotifySuccess;
            lDeepClone.eventLogNotifyFailure = eventLogNotifyFailure;
            lDeepClone.eventLogNotifyRestoreSuccess = eventLogNotifyRestoreSuccess;
            lDeepClone.eventLogNotifyRestoreWarnings = eventLogNotifyRestoreWarnings;
            lDeepClone.eventLogNotifyRestoreFailure = eventLogNotifyRestoreFailure;

            lDeepClone.listWarnings = listWarnings;
            lDeepClone.listChanges = listChanges;
            lDeepClone.sendAsDailyDigest = sendAsDailyDigest;
            lDeepClone.sendAsDailyDigestTime = sendAsDailyDigestTime;
            lDeepClone.smtpServer = smtpServer;
            lDeepClone.smtpPort = smtpPort;
            lDeepClone.smtpFrom = smtpFrom;
            lDeepClone.smtpRecipients = smtpRecipients;
            lDeepClone.smtpEnableSSL = smtpEnableSSL;
            lDeepClone.smtpUserName = smtpUserName;
            lDeepClone.smtpPassword = smtpPassword;

            return lDeepClone;
        }

        #region Dynamic properties & helpers
        public bool IsSmtpConfigured
        {
            get
            {
                // Concatenating with "" turns a null field into an empty string, so null and empty
                // both count as unset. Server, sender and recipients must all be non-empty; port,
                // SSL and credentials are not checked. For example, a server and sender that are
                // set with empty recipients give false.
                if (string.IsNullOrEmpty("" + smtpServer) ||
                    string.IsNullOrEmpty("" + smtpFrom) ||
                    string.IsNullOrEmpty("" + smtpRecipients))
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Each of these checks a single field, so either can be true while IsSmtpConfigured is
        /// false.
        /// </summary>
        public bool IsSmtpServerConfigured { get { return !string.IsNullOrEmpty(smtpServer); } }
        public bool IsSmtpSenderConfigured { get { return !string.IsNullOrEmpty(smtpFrom); } }

        /// <summary>
        /// Current time - Configured time that the status e-mail should be sent
        /// </summary>
        public TimeSpan? SendStatusEmail { get; set; }
        #endregion
        #region Properties

        /// <summary>
        /// Every notification flag starts as false, so a fresh instance has all of them off until a
        /// caller sets them.
        /// </summary>
        bool notifySuccess = false;
        public bool NotifySuccess
        {
            get { return notifySuccess; }
            set { notifySuccess = value; }
        }

        bool notifyFailure = false;
        public bool NotifyFailure
        {
            get { return notifyFailure; }
            set { notifyFailure = value; }
        }


        bool notifyRestoreSuccess = false;
        public bool NotifyRestoreSuccess
        {
            get { return notifyRestoreSuccess; }
            set { notifyRestoreSuccess = value; }
        }

        bool notifyRestoreWarnings = false;
        public bool NotifyRestoreWarnings
        {
            get { return notifyRestoreWarnings; }
            set { notifyRestoreWarnings = value; }
        }

        bool notifyRestoreFailure = false;
        public bool NotifyRestoreFailure
        {
            get { return notifyRestoreFailure; }
            set { notifyRestoreFailure = value; }
        }

        bool eventLogNotifySuccess = false;
        public bool EventLogNotifySuccess
        {
            get { return eventLogNotifySuccess; }
            set { eventLogNotifySuccess = value; }
        }

        bool eventLogNotifyFailure = false;
        public bool EventLogNotifyFailure
        {
            get { return eventLogNotifyFailure; }
            set { eventLogNotifyFailure = value; }
        }

        bool eventLogNotifyRestoreSuccess = false;
        public bool EventLogNotifyRestoreSuccess
        {
            get { return eventLogNotifyRestoreSuccess; }
            set { eventLogNotifyRestoreSuccess = value; }
        }

        bool eventLogNotifyRestoreWarnings = false;
        public bool EventLogNotifyRestoreWarnings
        {
            get { return eventLogNotifyRestoreWarnings; }
            set { eventLogNotifyRestoreWarnings = value; }
        }

        bool eventLogNotifyRestoreFailure = false;
        public bool EventLogNotifyRestoreFailure
        {
            get { return eventLogNotifyRestoreFailure; }
            set { eventLogNotifyRestoreFailure = value; }
        }

        bool listWarnings = false;
        public bool ListWarnings
        {
            get { return listWarnings; }
            set { listWarnings = value; }
        }
        bool listChanges = false;
        public bool ListChanges
        {
            get { return listChanges; }
            set { listChanges = value; }
        }

        bool sendAsDailyDigest = false;
        public bool SendAsDailyDigest
        {
            get { return sendAsDailyDigest; }
            set { sendAsDailyDigest = value; }
        }

        DateTime sendAsDailyDigestTime = DateTime.MinValue;
        public DateTime SendAsDailyDigestTime
        {
            get { return sendAsDailyDigestTime; }
            set { sendAsDailyDigestTime = value; }
        }

        /// <summary>
        /// String settings start as "" rather than null, so getters return an empty string on a new
        /// instance. A setter can still store null, which IsSmtpConfigured treats the same as
        /// empty.
        /// </summary>
        String smtpServer = "";
        public String SmtpServer
        {
            get { return smtpServer; }
            set { smtpServer = value; }
        }

        /// <summary>
        /// Defaults to 25, the standard SMTP port.
        /// </summary>
        int smtpPort = 25;
        public int SmtpPort
        {
            get { return smtpPort; }
            set { smtpPort = value; }
        }

        String smtpFrom = "";
        public String SmtpFrom
        {
            get { return smtpFrom; }
            set { smtpFrom = value; }
        }

        String smtpRecipients = "";
        public String SmtpRecipients
        {
            get { return smtpRecipients; }
            set { smtpRecipients = value; }
        }

        bool smtpEnableSSL = false;
        public bool SmtpEnableSSL
        {
            get { return smtpEnableSSL; }
            set { smtpEnableSSL = value; }
        }

        String smtpUserName = "";
        public String SmtpUserName
        {
            get { return smtpUserName; }
            set { smtpUserName = value; }
        }

        /// <summary>
        /// Stores whatever string is assigned. EncryptPassword and DecryptPassword return converted
        /// strings and never read or write this field.
        /// </summary>
        String smtpPassword = "";
        public String SmtpPasswordEncrypted
        {
            get { return smtpPassword; }
            set { smtpPassword = value; }
        }
        #endregion

        #region Encrypt/Decrypt functions
        /// <summary>
        /// Uses a fixed key string shared with DecryptPassword; the two must use the same key, or
        /// decryption returns "".
        /// </summary>
        public static string EncryptPassword(string Password)
        {
            return Encrypt(Password, "<notification-password-key>");
        }

        public static string DecryptPassword(string Password)
        {
            return Decrypt(Password, "<notification-password-key>");
        }


        /// <summary>
        /// Key and IV must be 8 bytes each for DES. The ciphertext is pushed through a decrypting
        /// CryptoStream whose output collects in the MemoryStream.
        /// </summary>
        public static byte[] Decrypt(byte[] cipherData,
                                        byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            DES alg = DES.Create();
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherData, 0, cipherData.Length);
            // Close flushes the final block and removes padding into ms, so reading ms before this
            // would lose the last block. A wrong key or corrupt data throws here.
            cs.Close();
            byte[] decryptedData = ms.ToArray();
            return decryptedData;
        }

        public static string Decrypt(string cipherText, string Password)
        {
            byte[] cipherBytes;
            try
            {
                cipherBytes = Convert.FromBase64String(cipherText);

                PasswordDeriveBytes pdb;

                byte[] Salt = Encoding.ASCII.GetBytes("<salt-placeholder>");
                pdb = new PasswordDeriveBytes(Password, Salt);

                // The first GetBytes(8) yields the key and the second yields the IV, because each
                // call continues the derived byte stream. This order must match Encrypt exactly.
                byte[] decryptedData = Decrypt(cipherBytes, pdb.GetBytes(8), pdb.GetBytes(8));
                // Decodes as UTF-16 because Encrypt encoded the text with Encoding.Unicode.
                return Encoding.Unicode.GetString(decryptedData);
            }
            catch
            {
                // Any failure, such as bad Base64, a wrong password or null input, returns "".
                // That is also what an encrypted empty string decrypts to, so callers cannot tell
                // the two apart.
                return "";
            }
        }

        /// <summary>
        /// With the default PKCS7 padding, the output length is the input rounded up to the next
        /// multiple of 8, with a full extra block when the input is already a multiple of 8. For
        /// example, 6 bytes become 8 and 8 bytes become 16.
        /// </summary>
        public static byte[] Encrypt(byte[] clearData,
                                     byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            DES alg = DES.Create();
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearData, 0, clearData.Length);
            cs.Close();
            byte[] encryptedData = ms.ToArray();
            return encryptedData;
        }

        public static string Encrypt(string clearText, string Password)
        {
            byte[] clearBytes;
            try
            {
                // UTF-16 uses two bytes per character here. So "abc" becomes 6 bytes, encrypts to
                // 8, and comes back as a 12-character Base64 string.
                clearBytes = Encoding.Unicode.GetBytes(clearText);

                PasswordDeriveBytes pdb ;
                byte[] Salt = Encoding.ASCII.GetBytes("<salt-placeholder>");
                pdb = new PasswordDeriveBytes(Password, Salt);

                byte[] encryptedData = Encrypt(clearBytes,
                         pdb.GetBytes(8), pdb.GetBytes(8));
                return Convert.ToBase64String(encryptedData);
            }
            catch
            {
                // A null clearText or any cryptographic failure returns "" instead of throwing.
                return "";
            }
        }
        #endregion
    }
}
