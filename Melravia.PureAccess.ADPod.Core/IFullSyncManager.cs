/*
 * Describes a disposable full-sync scheduler that holds its next run time, interval and user and
 * group mappings, and exposes one initial run.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using System;

namespace Melravia.PureAccess.ADPod.Core
{
    public interface IFullSyncManager : IDisposable
    {
        DateTime NextRunTime { get; set; }

        int RunInterval { get; set; }
        
        ADFieldMapping UserFieldMappings { get; set; }

        ADGroupMapping GroupMapping { get; set; }

        void RunInitial();
    }
}
