using System;

namespace Melravia.PureAccess.ADPod.Entity
{
    /// <summary>
    /// The settings file: the directory and platform connections, the intervals and the next full
    /// sync time, which is DateTime.MinValue until one has been saved.
    /// </summary>
    public class LocalConfigEntity
    {
        public string ADDomain { get; set; }
        public string ADUsername { get; set; }
        public string ADPassword { get; set; }
        public string PAUrl { get; set; }
        public string PAUsername { get; set; }
        public string PAPassword { get; set; }
        public DateTime NextFullSync { get; set; }
        public int PollInterval { get; set; }
        public int SynchInterval { get; set; }
        public bool UsePrincipalContext { get; set; }
        public bool SearchSubGroupsForUsers { get; set; }
    }
}
