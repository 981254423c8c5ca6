/*
 * Hosts the service loop. InitializeService builds the container, checks that the local config
 * holds every required credential, tests the Pure Access and Active Directory connections and
 * fetches a baseline AD configuration; it stops the service if any step fails. Start then loops
 * every 15 seconds. Each Run polls Pure Access, compares the polled sync interval with the
 * baseline to set the next full-sync time, applies the Update override and hands the mappings to
 * the full sync manager, which runs only when due. Stop clears a volatile flag that the loop
 * reads.
 */
using System;
using System.Linq;
using System.Threading;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core
{
    public class MainService
    {
        private Creator creator;
        private IActiveDirectoryFacade activeDirectoryFacade;
        private IPureAccessFacade pureAccessFacade;  
        private ILocalConfigDao localConfigManager;
        private IPureAccessPollManager pollManager;
        private ADConfiguration adConfiguration;    
    
        /// <summary>
        /// Milliseconds slept before each poll, that is 15 seconds.
        /// </summary>
        private const int SLEEPYTIME = 15000;
        /// <summary>
        /// Hours; PureAccessPollManager also writes this into the local config as its fallback.
        /// </summary>
        internal const int DEFAULT_FULL_SYNC_INTERVAL = 24; // Default is once a day

        public MainService()
        {
        }

        /// <summary>
        /// Volatile so that a Stop call from another thread is seen by the loop in Start.
        /// </summary>
        private volatile bool _on = true;
        
        /// <summary>
        /// If InitializeService called Stop, _on is already false and the loop never starts; if it
        /// throws, Start returns without looping.
        /// </summary>
        public void Start()
        {
            try
            {
                InitializeService();
            }
            catch (Exception e)
            {
                LogUtil.Debug("Error initializing service", e);
                return;
            }

            while (_on)
            {
                try
                {
                    // Sleeping first means the first poll comes 15 seconds after start, and a Stop
                    // takes effect only after the current sleep and Run finish.
                    Thread.Sleep(SLEEPYTIME);
                    Run();
                }
                catch (Exception ex)
                {
                    // A failure in one cycle is logged and the loop goes on to the next poll.
                    LogUtil.Error("Something Went Wrong", ex);
                }
            }

        }

        private void Run()
        {
            // The manager is a container singleton, so this is the same instance every cycle and
            // it keeps its NextRunTime.
            IFullSyncManager fullSyncManager  = creator.Create<IFullSyncManager>();
            
            //Poll
            var result = this.pollManager.Run();

            // This is the raw polled value; SetNextFullSyncTime compares it with the stored
            // baseline and replaces a non-positive value with the default.
            fullSyncManager.RunInterval = result.Configuration.SynchInterval;

            //work out next full sync time
            SetNextFullSyncTime(fullSyncManager);

            var overrideFullSync = result.Configuration.Update;

            //override if the Update option has been turned on
            if(overrideFullSync)
            {
                // One second in the past makes the DateTime.Now <= NextRunTime check in RunInitial
                // false, which forces a sync this cycle; after the sync, ScheduleNextRunTime moves
                // the time forward.
                fullSyncManager.NextRunTime = DateTime.Now.AddSeconds(-1);
            }
            
            LogUtil.Debug("Override Full Sync: "+ overrideFullSync.ToString());
            LogUtil.Debug("Next Full Sync "+ fullSyncManager.NextRunTime.ToShortDateString() + " " + fullSyncManager.NextRunTime.ToShortTimeString());

            fullSyncManager.GroupMapping = result.GroupMappings;
            fullSyncManager.UserFieldMappings = result.FieldMappings;

            //full sync will determine if we should run the full sync, if so
            //it will run it, it the time does not match it will not do a full sync
            fullSyncManager.RunInitial();
        }

        /// <summary>
        /// A new Thread is a foreground thread by default, so it keeps the process alive until the
        /// loop exits.
        /// </summary>
        public void StartInThread()
        {
            var servicethread = new Thread(Start);
            servicethread.Start();
        }

        public void Stop()
        {
            LogUtil.Info("Stopping service");
            _on = false;
        }

        /// <summary>
        /// Order matters here. A null or empty credential stops the service before any facade is
        /// built, and adConfiguration must be set here because SetNextFullSyncTime reads it on
        /// every cycle.
        /// </summary>
        private void InitializeService()
        {
            //create the container
            this.creator = new Creator();
            
            this.localConfigManager = this.creator.Create<ILocalConfigDao>();
          
            if (!this.IsLocalConfigValid())
            {
                LogUtil.Error("Local Configuration: INVALID");
                this.Stop();
                return;
            }

            // Built after the check, since building the Pure Access facade signs in.
            this.activeDirectoryFacade = this.creator.Create<IActiveDirectoryFacade>();
            this.pureAccessFacade = this.creator.Create<IPureAccessFacade>();
            this.pollManager = this.creator.Create<IPureAccessPollManager>();

            LogUtil.Debug("Local configuration: VALID");

            if (!this.pureAccessFacade.TestConnection())
            {
                LogUtil.Debug("Pure Access Connection: INVALID"); 
                this.Stop();
                return;
            }

            LogUtil.Debug("Pure Access Connection: VALID");

            var testResult =  this.activeDirectoryFacade.TestHostOrIpConnection();

            if (!testResult.Success)
            {
                LogUtil.Debug("Active Directory Connection: INVALID: " + testResult.Message);
                this.Stop();
                return;
            }

            LogUtil.Debug("Active Directory Connection: VALID");

            this.adConfiguration = this.pureAccessFacade.GetADConfiguration();

            if (adConfiguration == null)
            {
                LogUtil.Error("Could not retrieve configuration from pure access.");
                this.Stop();
                return;
            }

            LogUtil.Debug("Retrieved AD configuration from Pure Access");
        }

        /// <summary>
        /// Example: with a baseline interval of 24 and a polled interval of 12, changes is true,
        /// the baseline becomes 12 and the next sync is now plus 12 hours, saved to the local
        /// config. If the polled interval is 0, the baseline becomes 0 and the default of 24 is
        /// used. With no change and a stored time, the stored time is kept.
        /// </summary>
        private void SetNextFullSyncTime(IFullSyncManager fullSyncManager)
        {
            var changes = false;
            if (adConfiguration.SynchInterval != fullSyncManager.RunInterval)
            {
                adConfiguration.SynchInterval = fullSyncManager.RunInterval;
                changes = true;
            }

            var runInterval = 0;
            if (adConfiguration.SynchInterval > 0)
            {
                runInterval = adConfiguration.SynchInterval;
            }
            else
            {
                runInterval = DEFAULT_FULL_SYNC_INTERVAL;
            }

            var nextFullSync = localConfigManager.LocalConfig.NextFullSync;
            
            // The non-short-circuit | evaluates both operands; a MinValue time means no sync has
            // been scheduled yet.
            if(nextFullSync == DateTime.MinValue | changes)
            {
                nextFullSync = DateTime.Now.AddHours(runInterval);

                fullSyncManager.NextRunTime = nextFullSync;

                localConfigManager.LocalConfig.NextFullSync = nextFullSync;

                localConfigManager.SaveLocalConfig();
            }

            fullSyncManager.NextRunTime = nextFullSync;
            fullSyncManager.RunInterval = runInterval;
            LogUtil.Debug("Next Full Sync " + nextFullSync.ToShortDateString() + " " + nextFullSync.ToShortTimeString());
        }

        /// <summary>
        /// All six values must be non-empty: the AD domain, user and password, and the PA URL, user
        /// and password.
        /// </summary>
        private bool IsLocalConfigValid()
        {
            if (String.IsNullOrEmpty(localConfigManager.LocalConfig.ADDomain) ||
                String.IsNullOrEmpty(localConfigManager.LocalConfig.ADUsername) ||
                String.IsNullOrEmpty(localConfigManager.LocalConfig.ADPassword) ||
                String.IsNullOrEmpty(localConfigManager.LocalConfig.PAUrl) ||
                String.IsNullOrEmpty(localConfigManager.LocalConfig.PAUsername) ||
                String.IsNullOrEmpty(localConfigManager.LocalConfig.PAPassword))
            {
                return false;
            }
            return true;
        }        
    }
}
