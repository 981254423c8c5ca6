/*
 * Shares the scheduling and mapping properties of the full-sync contract but is not disposable. It
 * adds a delta token kept between runs and a repeat Run beside RunInitial.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using System;

namespace Melravia.PureAccess.ADPod.Core
{
    public interface IPartialSynchManager
    {
        DateTime NextRunTime { get; set; }

        int RunInterval { get; set; }

        ADFieldMapping UserFieldMappings { get; set; }

        ADGroupMapping GroupMapping { get; set; }

        byte [] DeltaSearchToken { get; set; }

        void Run();

        void RunInitial();
 
    }
}
