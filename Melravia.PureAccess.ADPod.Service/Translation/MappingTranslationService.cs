/*
 * Flattens synchronized AD users into string dictionaries keyed by Pure Access field names, ready
 * for JSON upload. Each user gets its mapped attribute values, a disabled flag from
 * userAccountControl, one entry per group and a hex form of its objectGUID. Users lacking first
 * name, last name or GUID, and users whose mapping throws, are left out. They are counted in the
 * unmapped total, which is logged at the end.
 */
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;

namespace Melravia.PureAccess.ADPod.Service.Translation
{
    public static class MappingTranslationService
    {
        /// <summary>
        /// Output keeps input order, minus the dropped users. An exception for one user is caught,
        /// so the remaining users are still translated.
        /// </summary>
        public static List<Dictionary<string, string>> TranslateUsers(IList<SynchUser> users, Entity.PureAccess.ADFieldMapping mapping)
        {
            var userDictionaryList = new List<Dictionary<string, string>>();
            LogUtil.Info("Mapping before sending " + users.Count + " users to pure access");

            int unmappedCount = 0;
            foreach (var user in users)
            {
                bool isUserDisabled = false;
                try
                {

                    var userDictionary = new Dictionary<string, string>();

                    foreach (var mapEntry in mapping.adFieldMapping)
                    {
                        // Only mapped AD fields that the user has, with at least one value, are
                        // copied; the first value is trimmed and stored under the PA field name.
                        // Two mapping entries with the same PAField, or one mapped to disabled,
                        // make Add throw, which drops the user through the outer catch.
                        if (user.BaseUser.Properties.Contains(mapEntry.ADField))
                        {
                            if (user.BaseUser.Properties[mapEntry.ADField].Count > 0)
                            {
                                userDictionary.Add(mapEntry.PAField, user.BaseUser.Properties[mapEntry.ADField][0].ToString().Trim());
                            }
                            else
                            {
                                LogUtil.Debug("Did not add mapping " + mapEntry.ADField + " to user dictionary because the AD user does not have that field");
                            }
                        }
                       
                    }

                    // Bit 2 of userAccountControl is tested. For example, 514 (512 + 2) sets
                    // disabled to 1 and 512 sets it to 0. A missing or null value also gives 0.
                    if (user.BaseUser.Properties.Contains("userAccountControl") &&
                        user.BaseUser.Properties["userAccountControl"].Count > 0 &&
                        user.BaseUser.Properties["userAccountControl"][0] != null &&
                        (Convert.ToInt32(user.BaseUser.Properties["userAccountControl"][0]) & 2) == 2)
                    {
                        //When flag is enabled, account is disabled. When flag is not present, account is enabled.
                        //https://msdn.microsoft.com/en-us/library/windows/desktop/ms680832(v=vs.85).aspx
                        //https://support.microsoft.com/en-ca/kb/305144
                        isUserDisabled = true;
                        userDictionary.Add("disabled", "1");
                    }
                    else
                    {
                        userDictionary.Add("disabled", "0");
                    }

                    //Populate group values
                    foreach (var group in user.Groups)
                    {
                        // Each group entry is keyed paGroupId followed by the group key, and its
                        // value is the key itself; for example, key 17 gives paGroupId17 = 17.
                        userDictionary.Add("paGroupId" + group.Key, group.Key);
                    }

                    //Add user to collection
                    if (userDictionary.Count > 0)
                    {
                        //Translate the object guid
                        try
                        {
                            if (user.BaseUser.Properties.Contains("objectGUID") &&
                                user.BaseUser.Properties["objectGUID"].Count > 0 &&
                                user.BaseUser.Properties["objectGUID"][0] != null)
                            {
                                // BitConverter.ToString writes the raw bytes in stored order as
                                // upper-case hex pairs joined by hyphens. For example, bytes 0x01
                                // and 0xAB give 01-AB, which is not the usual Guid string form.
                                string adGuid = BitConverter.ToString((byte[])user.BaseUser.Properties["objectGUID"][0]);
                                userDictionary.Add("adGUID", adGuid);
                                if (isUserDisabled)
                                {
                                    LogUtil.Info("user " + adGuid + " is disabled");
                                }
                            }
                            else
                            {
                                LogUtil.Debug("adGUID is null for this user");
                            }
                        }
                        catch (Exception e)
                        {
                            // A GUID conversion failure is only logged here. The user then fails
                            // the required-field check below instead of reaching the outer catch.
                            LogUtil.Error("Error mapping user.", e);
                        }

                        //First name, Last name and Object Guid are required.
                        //If the user does not have these three he will be discarded
                        if (userDictionary.ContainsKey("firstName") && userDictionary["firstName"] != null &&
                            userDictionary.ContainsKey("lastName") && userDictionary["lastName"] != null &&
                            userDictionary.ContainsKey("adGUID") && userDictionary["adGUID"] != null)
                        {
                            userDictionaryList.Add(userDictionary);
                        }
                        else
                        {
                            // The log shows each of the three required values, with NULL for any
                            // that is absent.
                            var stringBuilder = new StringBuilder();
                            stringBuilder.AppendLine("Did not add user because user is missing firstname, lastname, or objectGuid values");

                            string firstName = (userDictionary.ContainsKey("firstName") && userDictionary["firstName"] != null) ? userDictionary["firstName"] : "NULL";
                            string lastName = (userDictionary.ContainsKey("lastName") && userDictionary["lastName"] != null) ? userDictionary["lastName"] : "NULL";
                            string adGuid = (userDictionary.ContainsKey("adGUID") && userDictionary["adGUID"] != null) ? userDictionary["adGUID"] : "NULL";

                            stringBuilder.AppendLine("firstName = " + firstName);
                            stringBuilder.AppendLine("lastName = " + lastName);
                            stringBuilder.AppendLine("adGUID = " + adGuid);
                            LogUtil.Debug(stringBuilder.ToString());
                            unmappedCount++;
                        }
                    }

                }

                catch (Exception exception)
                {
                    // unmappedCount counts both users dropped for missing required fields and
                    // users whose mapping threw.
                    unmappedCount++;
                    LogUtil.Debug("Error mapping a user...Continuing", exception);
                }
            }

            LogUtil.Debug("Unmapped User Count: " + unmappedCount);
            return userDictionaryList;
        }


        public static void GetGroupNames(Entity.PureAccess.ADGroupMapping mapping)
        {
            var groupList = new List<string>();
            foreach (var group in mapping.AdGroupMapping)
            {
                groupList.Add(group.ADGroupGUID);
            }
        }



    }
}
