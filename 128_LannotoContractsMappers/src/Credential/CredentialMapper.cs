/*
 * Converts credentials between the config-cache Credential, which holds user name and password as
 * SecureString plus a CredentialType tag, and the shared contract's typed classes
 * UserAccountCredential, NetworkCredential and S3AccountCredential. The two ToCredential overloads
 * that take a base type dispatch on CredentialType to the typed converters, so callers such as the
 * cluster mapper can convert without knowing the concrete kind. Going to the shared side, secrets
 * become plain strings; coming back, they are wrapped in new SecureString instances, with null
 * replaced by an empty one.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Helpers;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Mappers.Credential
{
    public static class CredentialMapper
    {
        public static NetworkCredential ToNetworkCredential(
            this Lannoto.Contracts.Data.ConfigCache.Credential credentials)
        {
            if (credentials != null)
            {
                // A null Username or Password becomes an empty string rather than null, and Domain
                // is passed through unchanged. The cache record's HashType and PasswordIsClearText
                // are not read.
                return new NetworkCredential(
                    credentials.Id,
                    credentials.Username == null ? string.Empty : SecureStringHelper.ToUnsecureString(credentials.Username),
                    credentials.Password == null ? string.Empty : SecureStringHelper.ToUnsecureString(credentials.Password),
                    credentials.Domain);
            }

            return null;
        }

        public static UserAccountCredential ToUserAccountCredential(this Lannoto.Contracts.Data.ConfigCache.Credential credentials)
        {
            if (credentials != null)
            {
                // Besides id, user name and password, the constructor gets the fixed values
                // default HashType, 0 and true rather than anything from the cache record.
                return new UserAccountCredential(
                    credentials.Id,
                    credentials.Username == null ? string.Empty : SecureStringHelper.ToUnsecureString(credentials.Username),
                    credentials.Password == null ? string.Empty : SecureStringHelper.ToUnsecureString(credentials.Password),
                    default(Lannoto.Vmb.SharedContracts.Data.Config.HashType),
                    0,
                    true);
            }

            return null;
        }

        public static S3AccountCredential ToS3AccountCredential(
            this Lannoto.Contracts.Data.ConfigCache.Credential credentials)
        {
            if (credentials != null)
            {
                // Built the same way as the user-account credential, with the same fixed trailing
                // values.
                return new S3AccountCredential(
                    credentials.Id,
                    credentials.Username == null ? string.Empty : SecureStringHelper.ToUnsecureString(credentials.Username),
                    credentials.Password == null ? string.Empty : SecureStringHelper.ToUnsecureString(credentials.Password),
                    default(Lannoto.Vmb.SharedContracts.Data.Config.HashType),
                    0,
                    true);
            }

            return null;
        }

        public static Lannoto.Vmb.SharedContracts.Data.Config.Credential ToCredential(
            this Lannoto.Contracts.Data.ConfigCache.Credential credentials)
        {
            if (credentials == null)
            {
                return null;
            }

            // Each case returns a concrete subtype, which the return type widens to the shared
            // Credential base.
            switch (credentials.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    return credentials.ToUserAccountCredential();
                case CredentialTypes.Network:
                    return credentials.ToNetworkCredential();
                case CredentialTypes.S3Account:
                    return credentials.ToS3AccountCredential();
                default:
                    // An unknown CredentialType ends here, so the cluster mapping or any other
                    // mapping that converts a credential fails with this exception instead of
                    // producing a partial record.
                    throw new NotSupportedException($"Credential type {credentials.CredentialType} not supported");
            }
        }

        public static Lannoto.Contracts.Data.ConfigCache.Credential ToCredential(this UserAccountCredential credentials)
        {
            if (credentials != null)
            {
                // A null user name or password becomes an empty SecureString, so cache records
                // built here never hold null secrets; HashType and PasswordIsClearText are copied
                // across.
                return new Lannoto.Contracts.Data.ConfigCache.Credential
                {
                    Id = credentials.ID,
                    CredentialType = CredentialTypes.UserAccount,
                    Password = credentials.Password == null ? new System.Security.SecureString() : credentials.Password.ToSecureString(),
                    Username = credentials.Username == null ? new System.Security.SecureString() : credentials.Username.ToSecureString(),
                    HashType = credentials.HashType,
                    PasswordIsClearText = credentials.PasswordIsClearText,
                };
            }

            return null;
        }

        public static Lannoto.Contracts.Data.ConfigCache.Credential ToCredential(this NetworkCredential credentials)
        {
            if (credentials != null)
            {
                // Same as the user-account case, plus Domain, and tagged Network.
                return new Lannoto.Contracts.Data.ConfigCache.Credential
                {
                    Id = credentials.ID,
                    CredentialType = CredentialTypes.Network,
                    Password = credentials.Password == null ? new System.Security.SecureString() : credentials.Password.ToSecureString(),
                    Domain = credentials.Domain,
                    Username = credentials.Username == null ? new System.Security.SecureString() : credentials.Username.ToSecureString(),
                    HashType = credentials.HashType,
                    PasswordIsClearText = credentials.PasswordIsClearText,
                };
            }

            return null;
        }

        public static Lannoto.Contracts.Data.ConfigCache.Credential ToCredential(this S3AccountCredential credentials)
        {
            if (credentials != null)
            {
                // The S3 keys are stored in the generic slots: AccessKey as Username,
                // SecretAccessKey as Password, and AccessKeyIsClearText as PasswordIsClearText.
                return new Lannoto.Contracts.Data.ConfigCache.Credential
                {
                    Id = credentials.ID,
                    CredentialType = CredentialTypes.S3Account,
                    Password = credentials.SecretAccessKey == null ? new System.Security.SecureString() : credentials.SecretAccessKey.ToSecureString(),
                    Username = credentials.AccessKey == null ? new System.Security.SecureString() : credentials.AccessKey.ToSecureString(),
                    HashType = credentials.HashType,
                    PasswordIsClearText = credentials.AccessKeyIsClearText,
                };
            }

            return null;
        }

        public static Lannoto.Contracts.Data.ConfigCache.Credential ToCredential(this Lannoto.Vmb.SharedContracts.Data.Config.Credential credentials)
        {
            if (credentials == null)
            {
                return null;
            }

            // The casts select the typed overloads above; without them the call would bind back to
            // this base-type overload and recurse. A credential whose CredentialType does not
            // match its runtime class fails the cast with InvalidCastException.
            switch (credentials.CredentialType)
            {
                case CredentialTypes.UserAccount:
                    return ((UserAccountCredential)credentials).ToCredential();
                case CredentialTypes.Network:
                    return ((NetworkCredential)credentials).ToCredential();
                case CredentialTypes.S3Account:
                    return ((S3AccountCredential)credentials).ToCredential();
                default:
                    // Unknown types throw ArgumentOutOfRangeException here, while the opposite
                    // direction throws NotSupportedException.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
