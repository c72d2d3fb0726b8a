/*
 * Hosts one IlutonMonitor instance as a Windows service through the Service Control Manager.
 */
using System.ServiceProcess;

namespace Com.Ixrevio.Iluton
{
    internal static class Program
    {
        private static void Main()
        {
            var servicesToRun = new ServiceBase[]
            {
                new IlutonMonitor()
            };
            // Blocks while the hosted service runs, and needs launching by the Service Control
            // Manager.
            ServiceBase.Run(servicesToRun);
        }
    }
}
