/*
 * Checks ServiceUpdate's service helpers against services registered in the shared emulated
 * registry. Installing only registers a service, while the worker or ServiceStart runs it, and the
 * helpers report existence and running state back. Each test uses its own WelviFenHost folder and
 * port.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace WelviFen.Tests
{
    public class ServiceControlTests
    {
        const string KeyService = "EVMETORKeyService";

        [Fact]
        public void WorkerStartsTheRegisteredSoftKeyService()
        {
            using (var host = new WelviFenHost(12346))
            {
                host.Install("EVMETORKeyService.exe");
                // Install registers the service without starting it, so the service must read as
                // stopped until WelviFen's worker starts it.
                Assert.False(ServiceUpdate.ServiceIsRunning(KeyService));
                host.Start();
                host.WaitLog("自动更新服务 开启服务: EVMETORKeyService");
                Assert.True(ServiceUpdate.ServiceIsRunning(KeyService));
            }
        }

        [Fact]
        public void PublicCallsInstallControlAndRemoveAService()
        {
            using (var host = new WelviFenHost(12347))
            {
                var service = new ServiceUpdate();
                string exe = Path.Combine(host.Dir, "EVMETORKeyService.exe");
                service.InstallService(new Hashtable(), exe);
                Assert.True(ServiceUpdate.ServiceIsExisted(KeyService));

                Assert.True(ServiceUpdate.ServiceStart(KeyService));
                Assert.True(ServiceUpdate.ServiceIsRunning(KeyService));
                // A second start of a running service is expected to return false, not throw.
                Assert.False(ServiceUpdate.ServiceStart(KeyService));
                Assert.True(ServiceUpdate.ServiceStop(KeyService));
                Assert.False(ServiceUpdate.ServiceIsRunning(KeyService));

                service.UnInstallService(exe);
                Assert.False(ServiceUpdate.ServiceIsExisted(KeyService));

                // A file that is not an installable assembly must make InstallService throw a
                // plain Exception with the expected message prefix.
                var error = Assert.Throws<Exception>(() => service.InstallService(new Hashtable(), Path.Combine(host.Dir, "Server.exe.config")));
                Assert.StartsWith("安装加密锁服务失败", error.Message);
            }
        }

        [Fact]
        public void StartOfAServiceThatCannotRunTimesOut()
        {
            using (var host = new WelviFenHost(12348))
            {
                host.Install("EVMETORKeyService.exe");
                // With the executable gone, nothing writes the lock file and the status stays
                // Stopped. ServiceStart is therefore expected to give up with a TimeoutException
                // within 60 seconds, which Task surfaces wrapped in an AggregateException.
                File.Delete(Path.Combine(host.Dir, "EVMETORKeyService.exe"));
                var start = Task.Run(() => ServiceUpdate.ServiceStart(KeyService));
                Assert.True(((IAsyncResult)start).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60)), "ServiceStart returned");
                Assert.IsType<System.ServiceProcess.TimeoutException>(start.Exception.InnerException);
            }
        }
    }
}
