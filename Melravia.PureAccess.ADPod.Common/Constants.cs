/*
 * Holds string and integer constants in nested static classes: LDAP search filters for directory
 * queries, a configuration failure message, and the names of HTTP headers and cookies that carry a
 * username, password and token. Web keeps two parallel sets of names with the same string values,
 * except that TENANT_ID is an int.
 */
namespace Melravia.PureAccess.ADPod.Common
{
    public static class Constants
    {
        #region Active Directory Constants

        public static class ActiveDirectory
        {
            public static class SearchFilters
            {
                public const string AllUsers = "(objectClass=person)";
                /// <summary>
                /// The AND wraps a single term, so it matches the same entries as
                /// (objectCategory=group) alone.
                /// </summary>
                public const string AllGroups = "(&(objectCategory=group))";
            }
        }

        #endregion
        #region Messages

        public static class Messages
        {
            public const string ConfigNotInitialized = "Configuration failed to initialize";
        }

        #endregion

        #region Web

        public static class Web
        {
            public const string PasswordHeader = "pwd";
            public const string UsernameHeader = "username";
            public const string UsernameCookie = "username";
            public const string TokenCookie = "utoken";
            public const string TenantId = "tenantId";

            /// <summary>
            /// Same value as PasswordHeader, so either name addresses the same header.
            /// </summary>
            public const string PASSWORD_HEADER = "pwd";

            public const string USERNAME_HEADER = "username";

            public const string USERNAME_COOKIE = "username";

            public const string TOKEN_COOKIE = "utoken";

            /// <summary>
            /// Unlike TenantId, which holds a name string, this holds a number.
            /// </summary>
            public const int TENANT_ID = 215;
        }

        #endregion
    }
}
