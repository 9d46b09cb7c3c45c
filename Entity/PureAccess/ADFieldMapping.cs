using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    /// <summary>
    /// Which directory attribute fills each platform field; Update asks for the directory's fields.
    /// </summary>
    public class ADFieldMapping
    {
        public List<ADFieldMap> adFieldMapping { get; set; }
        public bool Update { get; set; }
    }

    public class ADFieldMap
    {
        public string PAField { get; set; }
        public string ADField { get; set; }
    }
}
