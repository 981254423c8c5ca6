/*
 * Holds the changed users' directory search results and a search token. The constructor starts
 * with an empty list, so ChangedUsersList is not null unless reassigned.
 */
using System.Collections.Generic;
using System.DirectoryServices;

namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    public class PartialSynchResults
    {
        public byte[] SearchToken { get; set; }

        public IList<SearchResult> ChangedUsersList { get; set; }

        public PartialSynchResults()
        {
            ChangedUsersList = new List<SearchResult>();
        }
    }
}
