using System;
using System.ServiceProcess;

namespace Com.Ixrevio.Iluton
{
    /// <summary>
    /// Runs the controller: it talks to the dongle, judges the tag's signal and serves the lock and
    /// unlock pipes. Log output goes to "controller.log".
    /// </summary>
    public partial class IlutonControllerService : ServiceBase
    {
        private static IlutonLogger logger = IlutonLogger.GetLogger("IlutonControllerService");

        public IlutonControllerService()
        {
            InitializeComponent();

            IlutonLoggerFile.SetSource("controller.log");
        }

        protected override void OnStart(string[] args)
        {
            logger.Info("Start IlutonControllerService");
            try
            {
                IlutonController.GetInstance.Start();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        protected override void OnStop()
        {
            logger.Info("Stop IlutonControllerService");
            try
            {
                IlutonController.GetInstance.Stop();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }
    }
}
