/*
 * Maps a custom section of the .NET application configuration file onto typed settings for two
 * connections, one to the PureAccess service and one to Active Directory. The section holds two
 * child elements. Every setting is read and written through the base class indexer under the key
 * named in its ConfigurationProperty attribute, so that attribute name and the indexer key must
 * match. String settings fall back to their declared defaults when the attribute is absent. The
 * two bool getters also guard against a null value before casting.
 */
using System;
using System.Configuration;

namespace Melravia.PureAccess.ADPod.Entity
{
    /// <summary>
    /// Deriving from ConfigurationSection lets System.Configuration create an instance through this
    /// public parameterless constructor and then populate the two child elements from the section's
    /// XML.
    /// </summary>
    public class AppConfigEntity : ConfigurationSection
    {
        public AppConfigEntity()
        {
            
        }

        /// <summary>
        /// Child element bound to the section's pureAccess element. The as cast yields null, rather
        /// than throwing, if the stored object is of another type.
        /// </summary>
        [ConfigurationProperty("pureAccess")]
        public PureAccessConfigurationElement PureAccessConfig
        {
            get { return this["pureAccess"] as PureAccessConfigurationElement; }
            set { this["pureAccess"] = value; }
        }

        [ConfigurationProperty("activeDirectory")]
        public ActiveDirectoryConfigurationElement ActiveDirectoryConfig
        {
            get { return this["activeDirectory"] as ActiveDirectoryConfigurationElement; }
            set { this["activeDirectory"] = value; }
        }

        /// <summary>
        /// Nested inside the section class. Each string property returns the attribute's value, or
        /// its empty-string default when the attribute is missing from the file.
        /// </summary>
        public class PureAccessConfigurationElement : ConfigurationElement
        {
            
            [ConfigurationProperty("username", DefaultValue = "")]
            public string Username
            {
                get
                {
                    // as string gives null instead of an exception when the stored value is not a
                    // string, and the same pattern is used by every string property below.
                    return this["username"] as string;
                }
                set
                {
                    this["username"] = value;
                }
            }

            
            [ConfigurationProperty("password", DefaultValue = "")]
            public string Password
            {
                get
                {
                    return this["password"] as string;
                }
                set
                {
                    this["password"] = value;
                }
            }

            
            [ConfigurationProperty("url", DefaultValue = "")]
            public string Url
            {
                get
                {
                    return this["url"] as string;
                }
                set
                {
                    this["url"] = value;
                }
            }
        }

        /// <summary>
        /// Active Directory settings. Besides credentials and host details, it keeps sync state (a
        /// search token, the next poll time and the next full sync time) that the setters can write
        /// back into the element.
        /// </summary>
        public class ActiveDirectoryConfigurationElement : ConfigurationElement
        {

            [ConfigurationProperty("username", DefaultValue = "")]
            public string Username
            {
                get
                {
                    return this["username"] as string;
                }
                set
                {
                    this["username"] = value;
                }
            }

            
            [ConfigurationProperty("password", DefaultValue = "")]
            public string Password
            {
                get
                {
                    return this["password"] as string;
                }
                set
                {
                    this["password"] = value;
                }
            }

            
            [ConfigurationProperty("domain", DefaultValue = "")]
            public string Domain
            {
                get
                {
                    return this["domain"] as string;
                }
                set
                {
                    this["domain"] = value;
                }
            }
            
            [ConfigurationProperty("hostname", DefaultValue = "")]
            public string Hostname
            {
                get
                {
                    return this["hostname"] as string;
                }
                set
                {
                    this["hostname"] = value;
                }
            }

            
            [ConfigurationProperty("ipAddress", DefaultValue = "")]
            public string IpAddress
            {
                get
                {
                    return this["ipAddress"] as string;
                }
                set
                {
                    this["ipAddress"] = value;
                }
            }

            
            /// <summary>
            /// Kept as a string. PartialSynchResults carries its token as byte[], and this class
            /// does no conversion between the two forms.
            /// </summary>
            [ConfigurationProperty("deltaSearchToken", DefaultValue = "")]
            public string DeltaSearchToken
            {
                get
                {
                    return this["deltaSearchToken"] as string;
                }
                set
                {
                    this["deltaSearchToken"] = value;
                }
            }
            
            [ConfigurationProperty("nextPollTime", DefaultValue = "")]
            public DateTime NextPollTime
            {
                get
                {
                    // Unboxes the stored object directly, so the value held under nextPollTime
                    // must already be a DateTime.
                    return (DateTime)this["nextPollTime"];
                }
                set
                {
                    this["nextPollTime"] = value;
                }
            }

            
            [ConfigurationProperty("nextFullSync", DefaultValue = "")]
            public DateTime NextFullSync
            {
                get
                {
                    // Same direct unboxing as NextPollTime, so the value under nextFullSync must
                    // be a DateTime.
                    return (DateTime)this["nextFullSync"];
                }
                set
                {
                    this["nextFullSync"] = value;
                }
            }
                        
            [ConfigurationProperty("allGroupsQuery", DefaultValue = "")]
            public string AllGroupsQuery
            {
                get 
                {
                    return this["allGroupsQuery"] as string;
                }
                set
                {
                    this["allGroupsQuery"] = value;
                }
            }

            
            /// <summary>
            /// The bool settings declare a typed false default, unlike the string and DateTime
            /// settings, whose defaults are strings.
            /// </summary>
            [ConfigurationProperty("usePrincipalContext", DefaultValue = false)]
            public bool UsePrincipalContext
            {
                get
                {
                    // If the indexer yields null, false is written into the element before
                    // returning. The unboxing cast below therefore never sees null, and later
                    // reads get the stored false.
                    if (this["usePrincipalContext"] == null)
                    {
                        this["usePrincipalContext"] = false;
                    }
                    return (bool) this["usePrincipalContext"];
                }
                set
                {
                    this["usePrincipalContext"] = value;
                }
            }


            
            /// <summary>
            /// Kept as a string with a default of "389" when the attribute is absent, so any
            /// numeric use needs a parse.
            /// </summary>
            [ConfigurationProperty("adPort", DefaultValue = "389")]
            public string ADPort
            {
                get
                {
                    return this["adPort"] as string;
                }
                set
                {
                    this["adPort"] = value;
                }
            }

            
            /// <summary>
            /// PartialSyncServer and PartialSyncRoot both default to empty strings when they are
            /// not set in the file.
            /// </summary>
            [ConfigurationProperty("partialSyncServer", DefaultValue = "")]
            public string PartialSyncServer
            {
                get
                {
                    return this["partialSyncServer"] as string;
                }
                set
                {
                    this["partialSyncServer"] = value;
                }
            }

            
            [ConfigurationProperty("partialSyncRoot", DefaultValue = "")]
            public string PartialSyncRoot
            {
                get
                {
                    return this["partialSyncRoot"] as string;
                }
                set
                {
                    this["partialSyncRoot"] = value;
                }
            }

            
            [ConfigurationProperty("searchSubGroupsForUsers", DefaultValue = false)]
            public bool SearchSubGroupsForUsers
            {
                get
                {
                    // Same null guard as UsePrincipalContext: a null value is replaced with false
                    // and stored before the cast.
                    if (this["searchSubGroupsForUsers"] == null)
                    {
                        this["searchSubGroupsForUsers"] = false;
                    }
                    return (bool) this["searchSubGroupsForUsers"];
                }
                set
                {
                    this["searchSubGroupsForUsers"] = value;
                }
            }
        }
    }
}
