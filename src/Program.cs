/*
 * Runs the single service under the service control manager; Run blocks until the service stops.
 */
using System.ServiceProcess;

namespace DocumentGeneration
{
    static class Program
    {
        static void Main()
        {
            var ServicesToRun = new ServiceBase[] { new QDGS_Service() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
