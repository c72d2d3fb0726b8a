/*
 * Runs as a Windows service that keeps a companion controller service running and keeps one
 * IlutonConsole process in the active user session. StartMonitorService starts the controller
 * service if it is stopped, then arms a one-shot timer. Each Timer_Elapsed pass repeats the
 * service check, launches the console into the active session when none runs there, and re-arms
 * the timer only while IsRestartTimer is set. Suspend clears that flag and stops the timer, resume
 * calls StartMonitorService again, and OnStop discards the timer and kills every IlutonConsole
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace Com.Ixrevio.Iluton
{
    public partial class IlutonMonitor : ServiceBase
    {
        private static IlutonLogger logger = IlutonLogger.GetLogger("IlutonMonitor");
        private string IlutonConsolePath { get; }
        /// <summary>
        /// One-shot timer (AutoReset false) that is re-armed from Timer_Elapsed's finally block, so
        /// passes never overlap and each one starts about a second after the previous one ended;
        /// OnStop sets it to null.
        /// </summary>
        private System.Timers.Timer timerStartService;
        /// <summary>
        /// Gate for re-arming the timer: StartMonitorService sets it and suspend clears it, so a
        /// pass still running at suspend does not restart the timer.
        /// </summary>
        private bool IsRestartTimer = false;

        public IlutonMonitor()
        {
            InitializeComponent();

            IlutonLoggerFile.SetSource("monitor.log");

            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            // CodeBase is a file URI; unescaping turns sequences such as %20 back into spaces
            // before the directory is taken.
            string path = Uri.UnescapeDataString(uri.Path);
            IlutonConsolePath = Path.GetDirectoryName(path) + "\\IlutonConsole.exe";

            // Without this flag the service receives no power events, and OnPowerEvent is never
            // called.
            this.CanHandlePowerEvent = true;

            timerStartService = new System.Timers.Timer()
            {
                Interval = 1000.0,
                AutoReset = false
            };
            timerStartService.Elapsed += Timer_Elapsed;
            logger.Info("Init IlutonMonitor");
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            logger.Info($"powerStatus = {powerStatus}");


            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    logger.Info("PC sleep");
                    IsRestartTimer = false;
                    timerStartService?.Stop();
                    break;

                case PowerBroadcastStatus.ResumeSuspend:
                    logger.Info("PC Wake Up");
                    StartMonitorService();
                    break;
            }

            return base.OnPowerEvent(powerStatus);
        }


        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Timers.Timer timer = sender as System.Timers.Timer;
            if (timer == null)
                return;

            try
            {
                var services = ServiceController.GetServices();
                var service = services.FirstOrDefault(s => s.ServiceName.Equals("Iluton Controller Service"));
                if (service != null && service.Status == ServiceControllerStatus.Stopped)
                {
                    logger.Info($"Iluton Controller Service Status = {service.Status}");
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));
                    logger.Info($"Iluton Controller Service Status = {service.Status}");
                }
                // GetServices returns one controller per installed service; all of them are
                // disposed, not only the one that was used.
                foreach (var s in services) s.Dispose();

                var sessionActive = Win32NativeWrapper.GetSessionActive();
                // A value of zero or less skips the launch, so nothing starts while no session is
                // active.
                if (sessionActive > 0)
                {
                    var oldProcessesList = Process.GetProcessesByName("IlutonConsole");
                    // Only a console in the active session counts; one left running in another
                    // session does not stop a new launch here.
                    var isOldProcess = oldProcessesList.Any(p => p.SessionId == sessionActive);
                    foreach (var p in oldProcessesList) p.Dispose();
                    if (!isOldProcess)
                    {
                        Win32NativeWrapper.StartProcessWithSessionId(sessionActive, IlutonConsolePath);
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            finally
            {
                // Runs even after an exception, so one failed pass does not end monitoring.
                if (IsRestartTimer)
                    timer.Start();
            }          
        }

        protected override void OnStart(string[] args)
        {
            StartMonitorService();
        }

        protected override void OnStop()
        {
            logger.Info("Stop Monitor Service");

            if (timerStartService != null)
            {
                try
                {
                    timerStartService.Stop();
                    timerStartService.Close();
                }
                finally
                {
                    timerStartService = null;
                }
            }

            // Kills every process of that name in all sessions; failures, such as a process that
            // has already exited, are ignored.
            var processes = Process.GetProcessesByName("IlutonConsole");
            foreach (var process in processes)
            {
                try { process.Kill(); } catch (Exception) { }
            }
        }

        private void StartMonitorService()
        {
            try
            {
                logger.Info("Start Monitor Service");
                var services = ServiceController.GetServices();
                var service = services.FirstOrDefault(s => s.ServiceName.Equals("Iluton Controller Service"));
                if (service != null && service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));
                }
                foreach (var s in services) s.Dispose();
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }

            // Also reached on resume from sleep; after OnStop the timer is null, so nothing is
            // armed.
            IsRestartTimer = true;
            this.timerStartService?.Start();
        }

    }
}
