/*
 * Holds one RDF booking: the RDF ID and the time it was booked are fixed, while RdfIsRestricted
 * starts false and is set once the restriction is confirmed, which ToString shows as Booked or
 * Restricted.
 */
using System;

namespace Lannoto.Store.Services.Server.Operations
{
    internal class RdfRestrictionInfo
    {
        internal readonly int RdfId;
        internal readonly DateTimeOffset RestrictStartTime;
        public bool RdfIsRestricted;

        public RdfRestrictionInfo(int rdfId, DateTimeOffset restrictStartTime)
        {
            this.RdfId = rdfId;
            this.RestrictStartTime = restrictStartTime;
        }

        public override string ToString()
        {
            return $"RDF {RdfId} {(RdfIsRestricted ? "Restricted" : "Booked")} at {RestrictStartTime:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}";
        }
    }
}
