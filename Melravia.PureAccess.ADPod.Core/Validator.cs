/*
 * Static checks that a group mapping has at least one entry and that a field mapping maps both
 * first and last name. Each check returns false for a null mapping or an empty list instead of
 * throwing.
 */
namespace Melravia.PureAccess.ADPod.Core
{
    using System.Linq;

    using Common;
    
    using Entity.PureAccess;

    public class Validator
    {
        public const string FIRST_NAME = "FIRSTNAME";

        public const string LAST_NAME = "LASTNAME";

        /// <summary>
        /// Both checks always run, so each failing one is logged even when the first has already
        /// failed.
        /// </summary>
        public static bool ValidateMappings(ADGroupMapping groupMapping, ADFieldMapping fieldMapping)
        {
            var result = true;

            if (!ValidateGroupMapping(groupMapping))
            {
                LogUtil.Debug("Group mappings are not valid");
                result = false;
            }

            if (!ValidateFieldMapping(fieldMapping))
            {
                LogUtil.Debug("Field mappings are not valid");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Null, a null inner list and an empty list all give false; a single entry is enough to
        /// pass.
        /// </summary>
        public static bool ValidateGroupMapping(ADGroupMapping groupMapping)
        {
            if (groupMapping?.AdGroupMapping == null)
                return false;

            if (groupMapping.AdGroupMapping.Count < 1)
            {
                return false;
            }

            return true;
        }

        public static bool ValidateFieldMapping(ADFieldMapping fieldMapping)
        {
            if (fieldMapping == null)
            {
                return false;
            }

            if (fieldMapping.adFieldMapping == null)
            {
                return false;
            }

            if (fieldMapping.adFieldMapping.Count < 1)
            {
                return false;
            }

            // ToUpper makes the match case-insensitive, so "firstName" and "FirstName" both become
            // "FIRSTNAME".
            var firstName =
                fieldMapping.adFieldMapping.Exists(mapping => mapping.PAField.ToUpper() == FIRST_NAME);
            
            var lastName =
                fieldMapping.adFieldMapping.Exists(mapping => mapping.PAField.ToUpper() == LAST_NAME);

            if (!firstName || !lastName)
            {
                return false;
            }

            return true;
        }
    }
}
