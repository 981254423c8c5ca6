/*
 * List of PureAccess-to-Active Directory field name pairs plus an Update flag. The list stays null
 * until assigned.
 */
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class ADFieldMapping
    {
        public List<AdFieldMapping> adFieldMapping { get; set; }

        public bool Update { get; set; }

        public class AdFieldMapping
        {
            public string PAField { get; set; }
            public string ADField { get; set; }
        }
    }
}
