/*
 * JSON body that carries a single update flag for the update endpoints.
 */
namespace Melravia.PureAccess.ADPod.Data.Requests
{
    public class ActiveDirectoryUpdateRequest
    {
        public bool update { get; set; }
    }
}
