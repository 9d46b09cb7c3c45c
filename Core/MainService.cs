/*
 * Hosts the service loop. Start resolves its dependencies and checks the local config, the
 * PureAccess connection, the AD connection and the AD configuration. It then repeats a cycle of
 * sleeping 15 seconds and polling PureAccess. Each poll passes the interval, the override flag and
 * the mappings to the full-sync manager, which decides whether a sync is due. Stop clears a
 * volatile flag that the loop tests, so the loop ends after the current sleep and cycle finish. A
 * failed check calls Stop before the loop starts, so Start returns without ever polling.
 */
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Common;
using System;
using System.Threading;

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
        /// Milliseconds slept before each cycle, so the first poll comes 15 seconds after
        /// initialization.
        /// </summary>
        private const int SLEEPYTIME = 15000;
        /// <summary>
        /// Hours used when the polled sync interval is zero or negative.
        /// </summary>
        internal const int DEFAULT_FULL_SYNC_INTERVAL = 24;

        /// <summary>
        /// Volatile so that a Stop call from another thread is seen by the loop in Start.
        /// </summary>
        private volatile bool _on = true;

        public MainService()
        {
        }

        public void Start()
        {
            try
            {
                this.InitializeService();
            }
            catch (Exception ex)
            {
                // An exception during initialization ends Start without entering the loop.
                LogUtil.Debug("Error initializing service", ex);
                return;
            }
            while (_on)
            {
                try
                {
                    Thread.Sleep(SLEEPYTIME);
                    Run();

                }
                catch (Exception ex)
                {
                    LogUtil.Error("Something Went Wrong", ex);
                    // A failed cycle is only logged, and the loop keeps polling.
                    continue;
                }
            }
        }

        private void Run()
        {
            // The container returns the same singleton every cycle, so NextRunTime and RunInterval
            // carry over in memory between cycles.
            var fullSyncManager = creator.Create<IFullSyncManager>();

            PureAccessPollResult pollResult = this.pollManager.Run();

            // The polled interval must be set before SetNextFullSyncTime, which compares it with
            // the cached AD configuration.
            fullSyncManager.RunInterval = pollResult.Configuration.SynchInterval;

            SetNextFullSyncTime(fullSyncManager);

            bool shouldOverride = pollResult.Configuration.Update;
            // Moving NextRunTime one second into the past makes RunInitial's time check pass,
            // forcing a sync this cycle. The forced time is not persisted; a successful run saves
            // a new one.
            if (shouldOverride)
                fullSyncManager.NextRunTime = DateTime.Now.AddSeconds(-1);

            LogUtil.Debug("Override Full Sync: " + shouldOverride);
            LogUtil.Debug("Next Full Sync " + fullSyncManager.NextRunTime.ToShortDateString() + " " + fullSyncManager.NextRunTime.ToShortTimeString());

            // RunInitial reads both mappings, so they must be assigned before it is called.
            fullSyncManager.GroupMapping = pollResult.GroupMappings;
            fullSyncManager.UserFieldMappings = pollResult.FieldMappings;
            fullSyncManager.RunInitial();

            fullSyncManager = null;
        }

        public void StartInThread()
        {
            // The new thread is a foreground thread by default, so it keeps the process alive
            // until Stop ends the loop.
            Thread thread = new Thread(new ThreadStart(this.Start));
            thread.Start();
        }

        public void Stop()
        {
            LogUtil.Info("Stopping service");
            this._on = false;
        }

        /// <summary>
        /// Resolves the shared singletons, then checks in order: local config, PureAccess
        /// connection, AD connection and AD configuration. The first failure calls Stop and returns
        /// normally, so Start finds the loop flag cleared. The ILocalConfigDao resolved here is the
        /// same one FullSyncManager writes to.
        /// </summary>
        private void InitializeService()
        {
            creator = new Creator();
            activeDirectoryFacade = creator.Create<IActiveDirectoryFacade>();
            pureAccessFacade = creator.Create<IPureAccessFacade>();
            localConfigManager = creator.Create<ILocalConfigDao>();
            pollManager = creator.Create<IPureAccessPollManager>();

            if (!IsLocalConfigValid())
            {
                LogUtil.Error("Local Configuration: INVALID");
                Stop();
                return;
            }
            else
            {
                LogUtil.Debug("Local configuration: VALID");
            }

            bool pureAccessConnectionValid = pureAccessFacade.TestConnection();
            if (!pureAccessConnectionValid)
            {
                LogUtil.Debug("Pure Access Connection: INVALID");
                Stop();
                return;
            }
            else
            {
                LogUtil.Debug("Pure Access Connection: VALID");
            }

            ADConnectionTestResult adTestResult = activeDirectoryFacade.TestHostOrIpConnection();

            if (!adTestResult.Success)
            {
                LogUtil.Debug("Active Directory Connection: INVALID: " + adTestResult.Message);
                Stop();
                return;
            }
            else
            {
                LogUtil.Debug("Active Directory Connection: VALID");
            }
            // Cached for SetNextFullSyncTime, which updates its SynchInterval when the polled
            // interval changes.
            this.adConfiguration = pureAccessFacade.GetADConfiguration();
            if (this.adConfiguration == null)
            {
                LogUtil.Error("Could not retrieve configuration from pure access.");
                Stop();
                return;
            }
            else
            {
                LogUtil.Debug("Retrieved AD configuration from Pure Access");
            }
        }

        /// <summary>
        /// Adopts the polled interval when it differs from the cached one and uses it in hours, or
        /// 24 if it is not positive. The persisted next sync time is recomputed as now plus hours
        /// only when it was never set (MinValue) or the interval changed. For example, with a
        /// cached 24 and a polled 12 at 09:00, the next sync is saved as 21:00. RunInterval is then
        /// overwritten with the hours actually used, so a non-positive poll value becomes 24 for
        /// ScheduleNextRunTime.
        /// </summary>
        private void SetNextFullSyncTime(IFullSyncManager fullSyncManager)
        {
            var syncIntervalChanged = false;
            if (this.adConfiguration.SynchInterval != fullSyncManager.RunInterval)
            {
                this.adConfiguration.SynchInterval = fullSyncManager.RunInterval;
                syncIntervalChanged = true;
            }

            int hours = 0;
            if (this.adConfiguration.SynchInterval > 0)
            {
                hours = this.adConfiguration.SynchInterval;
            }
            else
            {
                hours = DEFAULT_FULL_SYNC_INTERVAL;
            }

            DateTime nextFullSync = this.localConfigManager.LocalConfig.NextFullSync;
            if (nextFullSync == DateTime.MinValue || syncIntervalChanged)
            {
                nextFullSync = DateTime.Now.AddHours(hours);
                fullSyncManager.NextRunTime = nextFullSync;
                this.localConfigManager.LocalConfig.NextFullSync = nextFullSync;
                this.localConfigManager.SaveLocalConfig();
            }

            fullSyncManager.NextRunTime = nextFullSync;
            fullSyncManager.RunInterval = hours;

            LogUtil.Debug("Next Full Sync " + nextFullSync.ToShortDateString() + " " + nextFullSync.ToShortTimeString());
        }

        /// <summary>
        /// All six AD and PureAccess settings must be non-null and non-empty. Whitespace-only
        /// values pass.
        /// </summary>
        private bool IsLocalConfigValid()
        {
            if (string.IsNullOrEmpty(localConfigManager.LocalConfig.ADDomain)
                || string.IsNullOrEmpty(localConfigManager.LocalConfig.ADUsername)
                || string.IsNullOrEmpty(localConfigManager.LocalConfig.ADPassword)
                || string.IsNullOrEmpty(localConfigManager.LocalConfig.PAUrl)
                || string.IsNullOrEmpty(localConfigManager.LocalConfig.PAUsername)
                || string.IsNullOrEmpty(localConfigManager.LocalConfig.PAPassword)) {
                return false;
            }
            return true;
        }

    }
}
