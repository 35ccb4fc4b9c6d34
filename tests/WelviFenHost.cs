using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelviFen.Tests
{
    /// <summary>
    /// A folder laid out as the README's start command lays it out, WelviFen started in it under
    /// mono-service; on Dispose every process started from the folder is ended.
    /// </summary>
    public sealed class WelviFenHost : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string StandIns = Path.GetFullPath(Path.Combine(Bin, "../../../../bin/standins"));
        /// <summary>
        /// Keyed by this process's id, so concurrent test runs get separate folders and registries.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "welvifen-tests-" + Process.GetCurrentProcess().Id);

        static WelviFenHost()
        {
            // These are set once, before any child starts, so mono-service and mono inherit them.
            // MONO_IOMAP lets Mono resolve WelviFen's Windows-style paths regardless of case and
            // slashes. MONO_REGISTRY_PATH gives the tests and the services one shared emulated
            // registry.
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public readonly string Dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));

        public string LicenseDir => Path.Combine(Dir, "License");

        /// <summary>
        /// The port becomes the serverport appSettings entry. Lookups for ServerPort still find it
        /// because appSettings keys ignore case.
        /// </summary>
        public WelviFenHost(int port)
        {
            Directory.CreateDirectory(Dir);
            foreach (var file in new[] { "WelviFen.exe", "WelviFen.exe.config", "ICSharpCode.SharpZipLib.dll" })
            {
                File.Copy(Path.Combine(Bin, file), Path.Combine(Dir, file));
            }
            File.Copy(Path.Combine(StandIns, "libkernel32.so"), Path.Combine(Dir, "libkernel32.so"));
            Directory.CreateDirectory(LicenseDir);
            foreach (var file in new[] { "EVMETORKeyService.exe", "Server.exe", "Server.BLL.dll", "License/LicenseService.exe", "License/ServiceConfig.exe" })
            {
                File.Copy(Path.Combine(StandIns, "1.0.0.0", Path.GetFileName(file)), Path.Combine(Dir, file));
            }
            // no update server unless a test starts one there
            File.WriteAllText(Path.Combine(Dir, "Server.exe.config"), "<configuration><appSettings><add key=\"serverport\" value=\"" + port
                + "\" /><add key=\"ProxyServer\" value=\"http://127.0.0.1:" + UpdateServerPort + "\" /></appSettings></configuration>");
        }

        /// <summary>
        /// The ProxyServer setting points here, and nothing listens until Online starts the update
        /// server.
        /// </summary>
        public const int UpdateServerPort = 18468;

        string Updates => Path.Combine(Dir, "updates");

        /// <summary>The update servers answer flag with content (version, package name, yesterday's version).</summary>
        public void Online(string flag, string content)
        {
            if (!Directory.Exists(Updates))
            {
                Directory.CreateDirectory(Updates);
                // Started only on the first Online call and not tracked; Dispose's pkill ends it
                // because its command line contains Dir.
                Process.Start(new ProcessStartInfo("mono", Path.Combine(StandIns, "2.0.0.0", "UpdateServer.exe") + " " + UpdateServerPort + " " + Updates) { UseShellExecute = false });
            }
            File.WriteAllText(Path.Combine(Updates, flag), content);
        }

        /// <summary>A zip at path (below Dir, or below the update servers' folder) of the 2.0.0.0 stand-ins named, and of
        /// the files given as "name=text".</summary>
        public void Package(string path, params string[] files)
        {
            // Paths starting with Upgrade become pending packages under Dir. Other paths go under
            // updates, where the first segment is the host name the update server answers for.
            path = Path.Combine(path.StartsWith("Upgrade") ? Dir : Updates, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string content = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(content);
            foreach (var file in files.Select(f => f.Split(new[] { '=' }, 2)))
            {
                if (file.Length == 2)
                {
                    File.WriteAllText(Path.Combine(content, file[0]), file[1]);
                }
                else
                {
                    File.Copy(Path.Combine(StandIns, "2.0.0.0", file[0]), Path.Combine(content, file[0]));
                }
            }
            // Because recurse is false, the zip holds only the files lying directly in the
            // temporary folder.
            new ICSharpCode.SharpZipLib.Zip.FastZip().CreateZip(path, content, false, null);
            Directory.Delete(content, true);
        }

        /// <summary>Log/Debug.do: test mode.</summary>
        public void TestMode()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "Log"));
            File.WriteAllText(Path.Combine(Dir, "Log", "Debug.do"), "");
        }

        public static string Version(string file)
        {
            return FileVersionInfo.GetVersionInfo(file).FileVersion;
        }

        public void Install(string exe)
        {
            new ServiceUpdate().InstallService(new System.Collections.Hashtable(), Path.Combine(Dir, exe));
        }

        string Lock => Path.Combine(Dir, "WelviFen.lock");

        public void Start()
        {
            // -l names the lock file where mono-service keeps WelviFen's pid, which Stop reads,
            // and -d makes Dir the working directory.
            Run("mono-service", "-l:" + Lock + " -d:" + Dir + " " + Path.Combine(Dir, "WelviFen.exe"));
        }

        public void Stop()
        {
            if (File.Exists(Lock))
            {
                string pid = File.ReadAllText(Lock).Trim();
                // mono-service waits for SIGTERM only after OnStart; before that, Mono ends at once without OnStop
                Until(() => File.ReadAllText("/proc/" + pid + "/maps").Contains("libMonoPosixHelper"), "WelviFen waiting for signals");
                // kill sends SIGTERM, so the service's OnStop runs. The next wait treats the lock
                // file's removal as the sign that it has exited.
                Run("kill", pid);
                Until(() => !File.Exists(Lock), "WelviFen stopped");
            }
        }

        /// <summary>The whole log once it holds text.</summary>
        public string WaitLog(string text, int seconds = 60)
        {
            string log = "";
            // Re-reads every .log file on each poll and returns the whole text, so callers can
            // also search lines logged before the awaited one; with no Log folder the text is
            // empty.
            Until(() => (log = Log()).Contains(text), "log: " + text, seconds);
            return log;
        }

        public string Log()
        {
            string dir = Path.Combine(Dir, "Log");
            return Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir, "*.log").Select(File.ReadAllText)) : "";
        }

        public static void Until(Func<bool> done, string what, int seconds = 60)
        {
            // Polls every 200 ms and fails the test with the given description once the seconds
            // run out.
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
            }
        }

        public static void Run(string file, string args)
        {
            // With UseShellExecute false the child inherits this process's environment, including
            // the Mono variables above, and the call blocks until the child exits.
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
        }

        public void Dispose()
        {
            // The order matters. WelviFen is stopped gently first, then any remaining process
            // whose command line mentions Dir is killed. The whole Services key is deleted next so
            // that the next test starts with no services, and the folder goes last, once nothing
            // holds its files.
            Stop();
            Run("pkill", "-KILL -f " + Dir);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\ControlSet001\Services", false);
            Directory.Delete(Dir, true);
        }
    }
}
