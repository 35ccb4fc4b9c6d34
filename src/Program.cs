/*
 * Runs the process as a service host for a single ServiceUpdate instance; ServiceBase.Run blocks
 * until the service stops.
 */
using System.ServiceProcess;

namespace WelviFen
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ServiceUpdate()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
