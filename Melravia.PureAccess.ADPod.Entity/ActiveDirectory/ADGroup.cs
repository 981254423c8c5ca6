/*
 * Plain data holder for one Active Directory group: its common name, distinguished name, name and
 * GUID.
 */
using System;

namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    public class ADGroup
    {
        public string CommonName { get; set; }
        public string DistinguishedName { get; set; }
        public string Name { get; set; }
        public Guid GUID { get; set; }
    }
}
