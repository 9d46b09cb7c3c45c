namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    /// <summary>
    /// The platform's settings for the sync, in hours and minutes; Update asks for a full sync now.
    /// </summary>
    public class ADConfiguration
    {
        public int SynchInterval { get; set; }
        public int PollInterval { get; set; }
        public bool Update { get; set; }
    }
}
