/*
 * Declares a store for authentication values (JSON web token, entity, client and region ids),
 * configuration parameters, rules of engagement, and typed files addressed by filename.
 */
using WelleRix.Sdk.Contracts.Data.Cache;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using System.Collections.Generic;

namespace WelleRix.Sdk.Contracts.Interfaces.Cache
{
    public interface ICacheProvider
    {
        void SaveJsonWebToken(string jsonWebToken);
        void SaveRegionId(string apiInstance);
        string GetRegionId();
        event System.Action<string> OnRegionIdUpdate;
        void SaveEntityId(string entityId);
        string GetJsonWebToken();
        string GetEntityId();
        void ClearAuthenticationCache();
        string GetClientId();
        void SaveClientId(string clientId);
        Dictionary<string, ConfigurationParameters> GetConfigurationParameters();
        string GetPreConfiguredRegionInstance();
        Dictionary<string, SdkRulesOfEngagement<T>> GetRoe<T>();
        /// <summary>
        /// Rules of engagement are stored per generic argument T as a string-keyed dictionary, the
        /// same shape IBaseRoeClient&lt;T&gt;.RulesOfEngagement exposes.
        /// </summary>
        void SaveRoe<T>(Dictionary<string, SdkRulesOfEngagement<T>> roe);
        void SaveFile<T>(T item, string filename);
        void DeleteFile(string filename);
        T GetFile<T>(string filename);
    }
}
