/*
 * Contract for the full-sync runner. RunInitial syncs once it is due, using the mappings, the
 * hourly interval and the next run time set beforehand.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using System;

namespace Melravia.PureAccess.ADPod.Core
{
    public interface IFullSyncManager : IDisposable
    {
        void RunInitial();
        DateTime NextRunTime { get; set; }
        int RunInterval { get; set; }
        ADFieldMapping UserFieldMappings { get; set; }
        ADGroupMapping GroupMapping { get; set; }
    }
}
