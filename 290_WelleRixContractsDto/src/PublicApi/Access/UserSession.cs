/*
 * Groups account, entity, timezone, pending instructions, agent count and raw settings for one
 * user session.
 */
using System;
using System.Collections.Generic;
using WelleRix.Contracts.Dto.PublicApi.Account;
using WelleRix.Contracts.Dto.PublicApi.Entity;
using WelleRix.Contracts.Dto.PublicApi.Instructions;

namespace WelleRix.Contracts.Dto.PublicApi.Access
{
    public class UserSession
    {
        public UserSession()
        {
            // Defaults the window to 24 hours in seconds: 24 × 3600 = 86400. Callers may overwrite
            // it after construction.
            BackupHealthTimeWindow = Convert.ToInt32(TimeSpan.FromHours(24).TotalSeconds);
        }
        public AccountBrief Account { get; set; }
        
        public EntityBrief Entity { get; set; }
        
        public string Timezone { get; set; }
        
        public List<PendingInstructionBrief> PendingInstructions { get; set; }
        
        public int AgentCount { get; set; }
        
        public int BackupHealthTimeWindow { get; set; }
        
        /// <summary>
        /// The settings are a plain string; this class imposes no format on them.
        /// </summary>
        public string UserSettings { get; set; }
        
    }
}
