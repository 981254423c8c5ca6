/*
 * Pairs a directory search result for one user with a string-to-string map of groups, and
 * FullSynchUser and SynchUser have the same shape. Each Groups getter creates an empty dictionary
 * on first read when none is set, so callers can add entries without a null check. Assigning null
 * makes the next read start a fresh empty map.
 */
using System.Collections.Generic;
using System.DirectoryServices;

namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    public class FullSynchUser
    { 
        public SearchResult BaseUser { get; set; }

        private Dictionary<string, string> groups;
        public Dictionary<string, string> Groups
        {
            get
            {
                if (groups == null)
                {
                    groups = new Dictionary<string, string>();
                }
                return groups;
            }
            set { groups = value; }
        }
    }

    public class SynchUser
    {
        public SearchResult BaseUser { get; set; }

        private Dictionary<string, string> groups;
        public Dictionary<string, string> Groups
        {
            get
            {
                if (groups == null)
                {
                    groups = new Dictionary<string, string>();
                }
                return groups;
            }
            set { groups = value; }
        }
    }
}
