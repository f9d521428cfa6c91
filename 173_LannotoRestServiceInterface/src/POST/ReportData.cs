namespace Lannoto.RestService.Interface.POST
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the POST data used to request backup details which are linked to the problems the server has encountered so far.
    /// </summary>
    [DataContract]
    public class ReportData
    {
        /// <summary>
        /// Gets or sets the token.
        /// Token Guid
        /// </summary>
        /// <value>
        /// The token.
        /// </value>
        [DataMember]
        public string Token { get; set; }

        /// <summary>
        /// Gets or sets the virtual machine database identifier.
        /// GUID for Virtual machine, empty for all
        /// </summary>
        /// <value>
        /// The virtual machine database identifier.
        /// </value>
        [DataMember]
        public string VmDbId { get; set; }

        /// <summary>
        /// Gets or sets the GetTopCount.
        /// -1 for all, 1 for last, x for eventually longer history
        /// </summary>
        /// <value>
        /// The number of backup reports to return
        /// </value>
        [DataMember]
        public int GetTopCount { get; set; }

        /// <summary>
        ///     Gets or sets the filter.
        ///     0 for any
        ///     1 for errors,
        ///     2 for success
        ///     4 for warnings, can be combined with success to get success with warnings
        /// </summary>
        [DataMember]
        public int Filter { get; set; }

        /// <summary>
        /// Defaults apply only when the object is built with this constructor. Filter 0 returns
        /// every result, and GetTopCount 1 returns only the latest report. A deserialized request
        /// that omits GetTopCount gets 0, not 1.
        /// </summary>
        public ReportData()
        {
            // Filter is a bit mask. For example, 2 | 4 = 6 selects successes that finished with
            // warnings.
            Filter = 0;
            GetTopCount = 1;
        }

        /// <summary>
        /// Gets or sets the DateTimeFrom.
        /// </summary>
        /// <value>
        /// The DateTimeFrom as string of backup reports to return in Local time.
        /// </value>
        [DataMember]
        public string DateTimeFrom { get; set; }

        /// <summary>
        /// Gets or sets the DateTimeTo.
        /// </summary>
        /// <value>
        /// The DateTimeTo as string of backup reports to return in Local time.
        /// </value>
        [DataMember]
        public string DateTimeTo { get; set; }
    }
}
