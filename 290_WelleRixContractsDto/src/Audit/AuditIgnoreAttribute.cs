/*
 * Empty marker attribute that can be applied only to fields and properties.
 */
using System;

namespace WelleRix.Contracts.Dto.Audit
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class AuditIgnoreAttribute : Attribute
    {
    }
}
