/*
 * Static checks that a group mapping has at least one entry and that a field mapping has entries
 * that include a first name and a last name. ValidateMappings runs both checks and logs each
 * failure.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Common;
using System;

namespace Melravia.PureAccess.ADPod.Core
{
    public class Validator
    {
        public const string FIRST_NAME = "FIRSTNAME";
        public const string LAST_NAME = "LASTNAME";

        /// <summary>
        /// Both checks always run, even when the first fails, so that both problems are logged.
        /// </summary>
        public static bool ValidateMappings(ADGroupMapping groupMapping, ADFieldMapping fieldMapping)
        {
            bool valid = true;
            if (!ValidateGroupMapping(groupMapping))
            {
                LogUtil.Debug("Group mappings are not valid");
                valid = false;
            }

            if (!ValidateFieldMapping(fieldMapping))
            {
                LogUtil.Debug("Field mappings are not valid");
                valid = false;
            }
            return valid;
        }

        public static bool ValidateGroupMapping(ADGroupMapping groupMapping)
        {
            if (groupMapping?.AdGroupMapping == null)
                return false;

            if (groupMapping.AdGroupMapping.Count < 1)
                return false;

            return true;
        }

        public static bool ValidateFieldMapping(ADFieldMapping fieldMapping)
        {
            if (fieldMapping == null)
                return false;

            if (fieldMapping.adFieldMapping == null)
                return false;

            if (fieldMapping.adFieldMapping.Count < 1)
                return false;


            // The comparison is case-insensitive through ToUpper, so "firstName" and "FirstName"
            // both match but "first_name" does not. A null PAField makes ToUpper throw, and
            // nothing here catches it.
            bool firstNameExists = fieldMapping.adFieldMapping.Exists(mapping => mapping.PAField.ToUpper() == FIRST_NAME);
            bool lastNameExists = fieldMapping.adFieldMapping.Exists(mapping => mapping.PAField.ToUpper() == LAST_NAME);

            if (!firstNameExists || !lastNameExists)
                return false;

            return true;
        }

    }
}
