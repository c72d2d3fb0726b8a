/*
 * Entry point that runs the controller service under the service control manager, blocking until
 * the service stops.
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
                new IlutonControllerService()
            };
            ServiceBase.Run(servicesToRun);
        }
    }
}
