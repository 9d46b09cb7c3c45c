/*
 * JSON body that wraps an already-serialized field list as text.
 */
namespace Melravia.PureAccess.ADPod.Data.Requests
{
    public class SaveADFieldsRequest
    {
        public string adFields { get; set; }
    }
}
