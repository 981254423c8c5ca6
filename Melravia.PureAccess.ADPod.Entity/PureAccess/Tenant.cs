/*
 * Tenant identified by a numeric Id, together with a name.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class Tenant
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
