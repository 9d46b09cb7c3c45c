/*
 * Holds the sync configuration, field mappings and group mappings together in one object.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class PureAccessPollResult
    {
        public ADConfiguration Configuration { get; set; }
        public ADFieldMapping FieldMappings { get; set; }
        public ADGroupMapping GroupMappings { get; set; }
    }
}
