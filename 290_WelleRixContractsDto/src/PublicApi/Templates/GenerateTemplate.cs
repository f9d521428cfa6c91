/*
 * Requests a template of one report type, with a payload string.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Templates
{
    public class GenerateTemplate
    {
        public TemplateReportType Report { get; set; }
        public string PayLoad { get; set; }
    }
}
