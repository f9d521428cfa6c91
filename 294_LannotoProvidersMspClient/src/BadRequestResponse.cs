/*
 * Serializable class holding one settable Message string.
 */
using System;

namespace Lannoto.Providers.MspClient
{
    [Serializable]
    public class BadRequestResponse 
    {
        public string Message { get; set; }
    }
}
