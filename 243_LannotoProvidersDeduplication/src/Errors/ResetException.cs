/*
 * A deduplication error raised with the Reset code that carries the repository provider involved
 * and the corruption detail describing it.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Deduplication;
using Lannoto.Providers.Deduplication.Providers;
using System;

namespace Lannoto.Providers.Deduplication.Errors
{
    public class ResetException : DedupException
    {
        public readonly RepositoryProvider Repository;
        public readonly ResetCorruptionDetail Detail;

        /// <summary>
        /// The detail must not be null, because its Reason is read while the base constructor is
        /// being called, before the fields are set.
        /// </summary>
        public ResetException(RepositoryProvider repository, ResetCorruptionDetail detail, Exception innerException = null)
            : base(Codes.Reset, innerException, detail.Reason.ToString())
        {
            Repository = repository;
            Detail = detail;
        }
    }
}
