/*
 * Carries one month's usage breakdown as a serializable data contract; Total is always derived
 * from the Vms list, and Label stays unset until SetLabel is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageDetailsBreakdownBrief
    {
        public UsageDetailsBreakdownBrief()
        {
            // Vms starts as an empty list, so Total reads 0 rather than failing.
            Vms = new List<UsageDetailsBreakdownVm>();
        }

        [DataMember]
        public int Year { get; set; }
        
        [DataMember]
        public int Month { get; set; }

        [DataMember]
        public int Total { get => Vms.Count; private set { } }
        
        [DataMember]
        public List<UsageDetailsBreakdownVm> Vms { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Label { get; private set; }

        public void SetLabel(CultureInfo culture)
        {
            // Month must be 1–13 or GetAbbreviatedMonthName throws; in en-US, Month 3 yields "Mar
            // " followed by Year.
            Label = $"{culture.DateTimeFormat.GetAbbreviatedMonthName(Month)} {Year}";
        }
    }
}
