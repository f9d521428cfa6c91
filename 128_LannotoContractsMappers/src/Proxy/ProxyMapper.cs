/*
 * Reduces a proxy configuration to a brief DTO with options, address, port and credentials. A null
 * input gives null, not an exception.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Dto;

namespace Lannoto.Contracts.Mappers.Proxy
{
    [DataContract]
    public static class ProxyMapper
    {
        /// <summary>
        /// Maps a ProxyData object to a ProxyDataBrief instance
        /// </summary>
        public static ProxyDataBrief Map(this ProxyData proxyData)
        {
            if (proxyData == null)
            {
                return null;
            }

            // Options is stored as its underlying integer value, so the receiver has to know the
            // enum's numbering. The password is passed through unchanged.
            return new ProxyDataBrief
            {
                Options = (Int32)proxyData.Options,
                Ip = proxyData.Ip,
                Port = proxyData.Port,
                Username = proxyData.Username,
                Password = proxyData.Password
            };
        }
    }
}
