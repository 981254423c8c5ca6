/*
 * JSON body for saveADFields, which carries the AD fields as one string.
 */
namespace Melravia.PureAccess.ADPod.Data.Requests
{
    public class SaveADFieldsRequest
    {
        public string adFields { get; set; }
    }
}
