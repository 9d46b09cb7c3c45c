/*
 * JSON body for one full-sync chunk: per-user string maps, a completion flag and a request
 * identifier.
 */
namespace Melravia.PureAccess.ADPod.Data.Requests
{
    using System.Collections.Generic;
    public class SendUsersInitialFullSyncRequest
    {
        public List<Dictionary<string, string>> adUserList { get; set; }
        public bool isFullSyncComplete { get; set; }
        public string requestUUID { get; set; }
    }
}
