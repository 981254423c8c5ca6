/*
 * Configuration record carrying a tenant id, poll and synch intervals, a compile threshold and an
 * update count. It also holds last poll and sweep times, each paired with a Converted counterpart,
 * and an Update flag.
 */
using System;

namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class ADConfiguration
    {
        public long Id { get; set; }
        public long TenantId { get; set; }
        public int PollInterval { get; set; }
        public int SynchInterval { get; set; }
        public int CompileThreshold { get; set; }
        public int UpdateCount { get; set; }
        public DateTime LastPollTime { get; set; }
        public DateTime LastSweepTime { get; set; }
        public DateTime ConvertedLastPollTime { get; set; }
        public DateTime ConvertedLastSweepTime { get; set; }
        public bool Update { get; set; }
    }
}
