/*
 * Result of a group lookup: a success flag, a message and the groups found. Groups is not
 * initialised here, so it stays null until assigned.
 */
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    public class ADGroupsResult
    {
        public string Message { get; set; }

        public bool Success { get; set; }

        public List<ADGroup> Groups { get; set; }
    }
}
