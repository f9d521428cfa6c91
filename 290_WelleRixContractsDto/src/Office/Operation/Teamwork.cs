using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    /// <summary>
    /// A team or chat named in an operation result.
    /// </summary>
    [DataContract]
    [Serializable]
    public class Teamwork
    {
    }
}
