/*
 * JSON body for the three update calls, which PureAccessDao always sends with update set to true.
 */
namespace Melravia.PureAccess.ADPod.Data.Requests
{
    public class ActiveDirectoryUpdateRequest
    {
        public bool update { get; set; }
    }
}
