/*
 * Adds no members to LookupBrief, and gives language lookups a type of their own.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Entity
{
    [DataContract]
    public class LanguageBrief : LookupBrief
    {
    }
}
