/*
 * Extends an object entry with an error detail of any type, written under ErrorDetail after the
 * base key and version.
 */
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public class ErrorObjectInfo : ObjectInfo
    {
        public readonly object ErrorDetail;

        /// <summary>
        /// The error detail is stored as given, and null is accepted.
        /// </summary>
        public ErrorObjectInfo(string key, string versionId, object errorDetail) : base(key, versionId)
        {
            ErrorDetail = errorDetail;
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            props["ErrorDetail"] = ErrorDetail;
        }
    }
}
