using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    /// <summary>
    /// Which directory group, by its objectGUID string, stands for each platform group; Update asks
    /// for the directory's groups.
    /// </summary>
    public class ADGroupMapping
    {
        public List<ADGroupMap> AdGroupMapping { get; set; }
        public bool Update { get; set; }
    }

    public class ADGroupMap
    {
        public string ADGroupGUID { get; set; }
        public long PAGroupId { get; set; }
        public string PAName { get; set; }
    }
}
