/*
 * Contract for polling PureAccess. Run returns the configuration and the group and field mappings
 * that MainService passes to the full sync.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core
{
    public interface IPureAccessPollManager
    {
        PureAccessPollResult Run();

        ADConfiguration ADConfiguration { get; set; }
        ADGroupMapping GroupMappings { get; set; }
        ADFieldMapping FieldMappings { get; set; }
    }
}
