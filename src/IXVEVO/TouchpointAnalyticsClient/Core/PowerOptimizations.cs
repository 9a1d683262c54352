/*
 * Makes the client step aside around power changes. Setup prepares a thread that exits with
 * SUSPENDING_WINDOWS and subscribes to power-mode changes so that a Suspend event starts that
 * thread. It then blocks the caller for three minutes if the system booted under two minutes ago
 * or the System log holds a power-troubleshooter event from the last two minutes.
 */
using IXVEVO.TouchpointAnalyticsClient;
using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.CriticalEvent;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    class PowerOptimizations
    {
        private static ILog LOG = LogManager.GetLogger(typeof(Program));
        private Thread _exitApplicationThread;

        public void Setup()
        {
            // The exit thread is built here but started only on Suspend; Exit gets false, so no
            // hash is saved on this path.
            _exitApplicationThread = new Thread(() =>
            {
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUSPENDING_WINDOWS, false);
            });

            SystemEvents.PowerModeChanged += OnPowerChange;

            String currentTime = DateTime.UtcNow.ToString("o");
            DateTime fromTime = DateTime.UtcNow;
            fromTime = fromTime.AddMinutes(-2);
            String pastTime = fromTime.ToString("o");
            // Matches power-troubleshooter events whose creation times lie strictly between two
            // minutes ago and now, both written as UTC round-trip timestamps.
            EventLogQuery eventsQuery = new EventLogQuery("System", PathType.LogName, $"Event/System[Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and TimeCreated[@SystemTime > '{pastTime}'] and TimeCreated[@SystemTime < '{currentTime}']]");

            bool resuming;
            using (EventLogReader logReader = new EventLogReader(eventsQuery))
            {
                resuming = logReader.ReadEvent() != null;
            }

            //Normal OS running OR resuming
            if (TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue).TotalMinutes < 2 || resuming)
            {
                LOG.InfoFormat("OS is {0}, will delay further processing", resuming ? "resuming" : "starting");
                try
                {
                    //Don't process anything for 3 minutes
                    Thread.Sleep(TimeSpan.FromMinutes(3));
                }
                catch (Exception e)
                {
                    LOG.Info("Sleep interrupted", e);
                    //Interrupted due to HPSA starting so don't continue
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.HPSA_RUNNING, false);
                }
            }
        }        

        //Called when the system enters or leaves a power management mode.
        private void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            PowerModes powerMode = e.Mode;
            switch (powerMode)
            {
                case PowerModes.Suspend:
                    LOG.Info("System is going to be suspended. Exiting Touchpoint Analytics Client");
                    try
                    {
                        // Exit runs on its own thread, so this handler returns instead of blocking
                        // inside the exit call.
                        _exitApplicationThread.Start();
                    }
                    catch (Exception exceptionToStart)
                    {
                        LOG.Error(exceptionToStart);
                    }
                    break;
            }
        }
    }
}
