// Stand-in for the Windows service control manager (compiled into WelviFen.exe on Linux only;
// Mono's ServiceController throws NotImplementedException). A service is the registry key
// HKLM\SYSTEM\ControlSet001\Services\<name> with its exe in ImagePath and its exact name in
// ServiceName (Mono lowers key names); it runs under mono-service, whose lock file
// <exe>.lock holds its pid.
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        const string ServicesKey = @"SYSTEM\ControlSet001\Services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public static ServiceController[] GetServices()
        {
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (services == null)
                {
                    return new ServiceController[0];
                }
                return services.GetSubKeyNames().Select(name =>
                {
                    using (var key = services.OpenSubKey(name))
                    {
                        return new ServiceController((string)key.GetValue("ServiceName", name));
                    }
                }).ToArray();
            }
        }

        string ImagePath
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException("Service " + ServiceName + " was not found.");
                    }
                    return ((string)key.GetValue("ImagePath")).Trim('"');
                }
            }
        }

        string LockFile => ImagePath + ".lock";

        int Pid
        {
            get
            {
                int pid;
                return File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid) ? pid : 0;
            }
        }

        /// <summary>
        /// Only Running or Stopped ever comes back here, judged by a live pid in the lock file,
        /// whereas the .NET class also reports pending states such as StartPending.
        /// </summary>
        public ServiceControllerStatus Status => Pid > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public void Start()
        {
            string exe = ImagePath;
            var info = new Diagnostics.ProcessStartInfo("mono-service", "-l:\"" + LockFile + "\" -d:\"" + Path.GetDirectoryName(exe) + "\" \"" + exe + "\"") { UseShellExecute = false };
            using (var process = Diagnostics.Process.Start(info))
            {
                process.WaitForExit();
            }
        }

        [DllImport("libc")]
        static extern int kill(int pid, int sig);

        public void Stop()
        {
            int pid = Pid;
            // Stopping a service that is not running does nothing here, whereas the .NET class
            // throws InvalidOperationException.
            if (pid > 0)
            {
                kill(pid, 15);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            for (var waited = Diagnostics.Stopwatch.StartNew(); Status != desiredStatus; Thread.Sleep(250))
            {
                if (waited.Elapsed >= timeout)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
            }
        }

        /// <summary>
        /// Empty in this stub; the .NET class releases its service handle here.
        /// </summary>
        public void Close()
        {
        }
    }
}
