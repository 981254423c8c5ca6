/*
 * Flat settings object that combines Active Directory credentials and host details, PureAccess
 * login and URL, poll and synch intervals, next run times and search options, largely matching the
 * keys of AppConfigEntity.
 */
using System;

namespace Melravia.PureAccess.ADPod.Entity
{
    public class LocalConfigEntity
    {
        public string ADUsername { get; set; }
        public string ADPassword { get; set; }
        public string ADDomain { get; set; }
        public string ADPort { get; set; }
        public string ADHostname { get; set; }
        public string ADIpAddress { get; set; }
        public string ADDeltaSearchToken { get; set; }

        public string PAUsername { get; set; }
        public string PAPassword { get; set; }
        public string PAUrl { get; set; }
        /// <summary>
        /// PollInterval and SynchInterval are public fields, not properties, so code that reflects
        /// only over properties will not see them.
        /// </summary>
        public int    PollInterval;
        public int    SynchInterval;

        public DateTime NextPollTime { get; set; }
        public DateTime NextFullSync { get; set; }

        public string ADAllGroupsQuery { get; set; }
        public bool UsePrincipalContext { get; set; }

        public string PartialSyncServer { get; set; }
        public string PartialSyncRoot { get; set; }
        public bool SearchSubGroupsForUsers { get; set; }
    }
}
