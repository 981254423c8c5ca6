/*
 * JSON body for saveADGroups: the groups as one string plus the first-chunk flag.
 */
namespace Melravia.PureAccess.ADPod.Data.Requests
{
    public class SaveADGroupsRequest
    {
        public string groups { get; set; }
        public bool isFirstGroupChunk { get; set; }
    }
}
