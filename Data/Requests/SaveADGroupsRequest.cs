/*
 * JSON body for one chunk of serialized groups, with a first-chunk flag.
 */
namespace Melravia.PureAccess.ADPod.Data.Requests
{
    public class SaveADGroupsRequest
    {
        public string groups { get; set; }
        public bool isFirstGroupChunk { get; set; }
    }
}
