/*
 * Groups configuration, field mappings and group mappings into one object, and each part is null
 * until set.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class PureAccessPollResult
    {
        public ADConfiguration Configuration { get; set; }
        public ADFieldMapping FieldMappings { get; set; }
        public ADGroupMapping GroupMappings { get; set; }
    }
}
