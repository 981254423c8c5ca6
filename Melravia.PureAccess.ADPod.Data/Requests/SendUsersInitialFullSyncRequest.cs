/*
 * JSON body for one full-sync chunk, holding users as string dictionaries, the completion flag and
 * the request id.
 */
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Data.Requests
{
    public class SendUsersInitialFullSyncRequest
    {
        public List<Dictionary<string, string>> adUserList { get; set; }

        public bool isFullSyncComplete { get; set; }

        public string requestUUID { get; set; }
    }
}
