/*
 * Holds the outcome of reading directory groups: whether it succeeded, a message, and the groups
 * found.
 */
using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;

namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class ADGroupsResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<ADGroup> Groups { get; set; }
    }
}
