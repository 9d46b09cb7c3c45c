using System.Collections.Generic;
using System.DirectoryServices;

namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    /// <summary>
    /// The users changed since the last change query, and the token to pass to the next one.
    /// </summary>
    public class PartialSynchResults
    {
        public List<SearchResult> ChangedUsersList { get; set; } = new List<SearchResult>();
        public byte[] SearchToken { get; set; }
    }
}
