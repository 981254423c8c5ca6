/*
 * Loads the Active Directory and PureAccess connection settings from ADPod.config, beside the
 * executing assembly, into a LocalConfigEntity, and writes them back on request. Both constructors
 * create the entity and load it at once, so LocalConfig is filled as soon as the object exists.
 * Passwords are kept encoded in the file: InitializeConfig decodes them through Security, and
 * SaveLocalConfig encodes them again before saving. Each load or save reopens the file, so a later
 * InitializeConfig call sees changes made to the file in the meantime.
 */
using System.IO;
using System.Configuration;
using System.Reflection;
using System.Security.Cryptography;
using Melravia.PureAccess.ADPod.Entity;
using Util.Security;

namespace Melravia.PureAccess.ADPod.Data
{
    public class LocalConfigDao : ILocalConfigDao
    {
        /// <summary>
        /// The codec used for both password fields; loading and saving must use equivalent
        /// instances, or stored passwords will not decode.
        /// </summary>
        private Security Security { get; set; }

        /// <summary>
        /// ActiveDirectoryDao reads these settings on every call, so assignments here take effect
        /// on its next query, but reach the file only after SaveLocalConfig.
        /// </summary>
        public LocalConfigEntity LocalConfig { get; set; }

        public LocalConfigDao ()
        {
            // The default constructor uses a Security instance backed by RijndaelManaged; the
            // other constructor lets the caller supply one.
            this.Security = new Security ( new RijndaelManaged () );
            this.LocalConfig = new LocalConfigEntity ();
            this.InitializeConfig ();
        }

        public LocalConfigDao ( Security security )
        {
            this.Security = security;
            this.LocalConfig = new LocalConfigEntity ();

            this.InitializeConfig ();
        }

        public void InitializeConfig ()
        {
            // The config path is built from the assembly's folder rather than the current
            // directory, so it does not depend on where the process was started.
            string exeDir = Path.GetDirectoryName ( Assembly.GetExecutingAssembly ().Location );

            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = exeDir + "\\ADPod.config"
            };
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration ( configMap , ConfigurationUserLevel.None );
            // The as cast yields null if the adpConfig section is missing or of another type, and
            // the first field read below then throws NullReferenceException.
            AppConfigEntity configuration = config.GetSection ( "adpConfig" ) as AppConfigEntity;

            this.LocalConfig.ADDomain = configuration.ActiveDirectoryConfig.Domain;
            // Only the decoded password is kept in LocalConfig; the file keeps the encoded form.
            this.LocalConfig.ADPassword = this.Security.Decode ( configuration.ActiveDirectoryConfig.Password );
            this.LocalConfig.ADUsername = configuration.ActiveDirectoryConfig.Username;
            this.LocalConfig.ADDeltaSearchToken = configuration.ActiveDirectoryConfig.DeltaSearchToken;
            this.LocalConfig.ADIpAddress = configuration.ActiveDirectoryConfig.IpAddress;
            this.LocalConfig.ADHostname = configuration.ActiveDirectoryConfig.Hostname;
            this.LocalConfig.PAUrl = configuration.PureAccessConfig.Url;
            this.LocalConfig.PAUsername = configuration.PureAccessConfig.Username;
            this.LocalConfig.PAPassword = this.Security.Decode ( configuration.PureAccessConfig.Password );
            // NextPollTime and NextFullSync are copied as stored, and SaveLocalConfig writes back
            // whatever values LocalConfig holds at that time.
            this.LocalConfig.NextPollTime = configuration.ActiveDirectoryConfig.NextPollTime;
            this.LocalConfig.NextFullSync = configuration.ActiveDirectoryConfig.NextFullSync;
            this.LocalConfig.ADAllGroupsQuery = configuration.ActiveDirectoryConfig.AllGroupsQuery;
            this.LocalConfig.UsePrincipalContext = configuration.ActiveDirectoryConfig.UsePrincipalContext;
            this.LocalConfig.ADPort = configuration.ActiveDirectoryConfig.ADPort;
            this.LocalConfig.PartialSyncServer = configuration.ActiveDirectoryConfig.PartialSyncServer;
            this.LocalConfig.PartialSyncRoot = configuration.ActiveDirectoryConfig.PartialSyncRoot;
            this.LocalConfig.SearchSubGroupsForUsers = configuration.ActiveDirectoryConfig.SearchSubGroupsForUsers;
        }

        public void SaveLocalConfig ()
        {
            string exeDir = Path.GetDirectoryName ( Assembly.GetExecutingAssembly ().Location );

            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = exeDir + "\\ADPod.config"
            };
            // The statements below fetch the adpConfig section from this config object each time;
            // the same section instance is returned for each call, so all edits accumulate on one
            // object that Save then writes.
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration ( configMap , ConfigurationUserLevel.None );

            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).PureAccessConfig.Username = this.LocalConfig.PAUsername;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).PureAccessConfig.Password = this.Security.Encode ( this.LocalConfig.PAPassword );
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).PureAccessConfig.Url = this.LocalConfig.PAUrl;

            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.Username = this.LocalConfig.ADUsername;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.Password = this.Security.Encode ( this.LocalConfig.ADPassword );
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.Domain = this.LocalConfig.ADDomain;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.DeltaSearchToken = this.LocalConfig.ADDeltaSearchToken;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.IpAddress = this.LocalConfig.ADIpAddress;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.Hostname = this.LocalConfig.ADHostname;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.NextPollTime = this.LocalConfig.NextPollTime;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.NextFullSync = this.LocalConfig.NextFullSync;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.AllGroupsQuery = this.LocalConfig.ADAllGroupsQuery;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.UsePrincipalContext = this.LocalConfig.UsePrincipalContext;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.ADPort = this.LocalConfig.ADPort;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.PartialSyncServer = this.LocalConfig.PartialSyncServer;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.PartialSyncRoot = this.LocalConfig.PartialSyncRoot;
            ( ( AppConfigEntity ) config.GetSection ( "adpConfig" ) ).ActiveDirectoryConfig.SearchSubGroupsForUsers = this.LocalConfig.SearchSubGroupsForUsers;

            // Modified mode writes only properties whose values changed, leaving settings that
            // were not touched as they were in the file.
            config.Save ( ConfigurationSaveMode.Modified );
        }
    }
}
