/*
 * Carries a host's machine name, its version and an integer code for why a host connection failed.
 */
using System;
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    public class HostConnectionResponseBrief
    {
        public string MachineName { get; set; }
        public string Version { get; set; }
        public int FailedHostConnectionReason { get; set; }
    }
}
