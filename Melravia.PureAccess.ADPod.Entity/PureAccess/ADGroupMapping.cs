/*
 * Links PureAccess group ids and names to Active Directory group GUIDs per tenant. The links are
 * held as a list, alongside an Update flag, and the list is null until assigned.
 */
using System.Collections.Generic;
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class ADGroupMapping
    {
        public List<GroupMapping> AdGroupMapping { get; set; }

        public bool Update { get; set; }

        public class GroupMapping
        {
            public string PAGroupId { get; set; }
            public string ADGroupGUID { get; set; }
            public int TenantId { get; set; }
            public string PAName { get; set; }
        }
    }
}
