/*
 * Holds BaasAccount objects in a string-keyed dictionary, which the constructor creates empty so
 * it is never null at first.
 */
using System.Collections.Generic;

using WelleRix.Contracts.Dto.BaasApi;

namespace WelleRix.Sdk.Contracts.Data.Delta
{
    public class BaasInfrastructure
    {
        public BaasInfrastructure()
        {
            BaasAccounts = new Dictionary<string, BaasAccount>();
        }

        public Dictionary<string, BaasAccount> BaasAccounts { get; set; }
    }
}
