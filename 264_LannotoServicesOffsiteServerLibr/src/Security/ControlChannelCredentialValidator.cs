/*
 * Checks user name and password pairs for a service host. A fixed control user name is checked as
 * a bearer token through the REST service's Authenticate method. Any other name is looked up as a
 * user account, and its stored password hash must match. Failure is reported only by throwing, so
 * returning normally means the pair was accepted.
 */
using System;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Providers.OffsiteServer.Config.Repositories;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.Rest;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.OffsiteServer.Library.Security
{
    public class ControlChannelCredentialValidator : UserNamePasswordValidator
    {
        private readonly IOffsiteServerProviderFactory providerFactory;

        public ControlChannelCredentialValidator(IOffsiteServerProviderFactory providerFactory)
        {
            this.providerFactory = providerFactory;
        }

        /// Validates credential
        public override void Validate(string userName, string password)
        {
            // If either value is null, an ArgumentNullException with no parameter name is thrown;
            // empty strings go on to the checks below.
            if (userName == null || password == null)
            {
                throw new ArgumentNullException();
            }

            //Bearer token check for windows service
            if (userName.Equals("LannotoAosControlUsername0001", StringComparison.OrdinalIgnoreCase))
            {
                if (!OffsiteServerRestService.Authenticate(password))
                {
                    throw new FaultException("Invalid token");
                }
            }
            else
            {
                // The unit of work is disposed when the block ends, including when a fault is
                // thrown inside it.
                using (IConfigUow configUow = this.providerFactory.ConfigProvider.GetConfigUow(true))
                {
                    UserAccount userAccount = configUow.UserAccounts.GetByUsername(userName, true);
                    if (userAccount == null)
                    {
                        throw new FaultException("Invalid Account");
                    }

                    UserAccountCredential cred = (UserAccountCredential)(object)userAccount.Credentials;

                    // The supplied password is hashed with the stored hash type and credential ID,
                    // then compared with the stored value by ordinal, case-sensitive string
                    // equality.
                    var hashedPassword = Credentials.HashUserAccountPassword(cred.HashType, cred.ID, password, "", true);
                    if (!string.Equals(
                            cred.Password,
                            hashedPassword))
                    {
                        throw new FaultException("Invalid Credentials");
                    }
                }
            }
        }
    }
}
