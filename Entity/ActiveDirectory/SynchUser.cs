using System.Collections.Generic;
using System.DirectoryServices;

namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    /// <summary>
    /// A directory user with the platform groups it belongs to, PAGroupId to PAName.
    /// </summary>
    public class SynchUser
    {
        public SearchResult BaseUser { get; set; }
        public Dictionary<long, string> Groups { get; set; } = new Dictionary<long, string>();
    }
}
