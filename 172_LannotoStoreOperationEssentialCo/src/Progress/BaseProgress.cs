/*
 * Progress event data holding a current count and a total, which ToString reports as a percentage.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Store.Operation.Essential.Contracts.Progress
{
    public class BaseProgress : EventArgs
    {
        [DataMember] 
        public long Total { get; set; }

        [DataMember] 
        public long Current { get; set; }

        public override string ToString()
        {
            // The division is done in double, so a Total of zero gives NaN or infinity instead of
            // throwing; for example, 50 of 200 prints as 25 percent.
            return string.Format("{0} of {1} ({2:P0})", Current, Total, Current / (double)Total);
        }

    }
}
