using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace WelviFen.Tests
{
    public class UpdateTests
    {
        const string KeyService = "EVMETORKeyService";
        const string LicenseService = "EVMETORLicenseService";
        static readonly string[] SoftKeyFiles = { "EVMETORKeyService.exe", "Server.exe", "Server.BLL.dll" };

        /// <summary>WelviFen started beside a running 1.0.0.0 soft-key service, with online the version given.</summary>
        static WelviFenHost SoftKeyHost(string online, string package)
        {
            // Every soft-key test reuses port 12350, which works only because the assembly
            // disables parallel runs and Dispose ends the previous host's processes.
            var host = new WelviFenHost(12350);
            host.Install("EVMETORKeyService.exe");
            Assert.True(ServiceUpdate.ServiceStart(KeyService));
            // Version file for the WelviFen flag, holding the online version, the package name and
            // yesterday's version, one per line.
            host.Online("WelviFen", online + "\nSoftKey.zip\n1.0.0.0");
            if (package != null)
            {
                host.Package(package, SoftKeyFiles);
            }
            return host;
        }

        [Fact]
        public void NewerSoftKeyServiceFromSk6ReplacesTheInstalledOne()
        {
            using (var host = SoftKeyHost("2.0.0.0", null))
            {
                string config = File.ReadAllText(Path.Combine(host.Dir, "Server.exe.config"));
                // The sk6 package sits under a cwg folder and carries its own Server.exe.config.
                // The check below expects the local config, with its port and proxy settings, to
                // survive the update unchanged.
                host.Package("sk6.update.example/ZipFile/cwg/SoftKey.zip", SoftKeyFiles.Concat(new[] { "Server.exe.config=<configuration />" }).ToArray());
                host.Start();
                // Allows two minutes, because the cycle downloads, stops, replaces and restarts
                // the soft-key service before logging the start.
                string log = host.WaitLog("WelviFen 开启服务: EVMETORKeyService", 120);
                Assert.Equal(config, File.ReadAllText(Path.Combine(host.Dir, "Server.exe.config")));
                foreach (var file in SoftKeyFiles)
                {
                    Assert.Equal("2.0.0.0", WelviFenHost.Version(Path.Combine(host.Dir, file)));
                    Assert.Equal("1.0.0.0", WelviFenHost.Version(Path.Combine(host.Dir, "Upgrade", "Backup", file)));
                }
                Assert.True(ServiceUpdate.ServiceIsRunning(KeyService));

                // The logged request carries parm as URL-encoded Base64 JSON. Its TerminalCode
                // must equal the Content that the running soft-key server returns for its host
                // code, which shows that WelviFen obtained the code from that server.
                string parm = Regex.Match(log, @"请求： \S+parm=(\S+)").Groups[1].Value;
                string query = Encoding.UTF8.GetString(Convert.FromBase64String(HttpUtility.UrlDecode(parm)));
                string hostCode = new WebClient().UploadString("http://127.0.0.1:12350/Actions/SoftKeyHostCode", "{}");
                string terminalCode = Regex.Match(query, "\"TerminalCode\":\"(\\w+)\"").Groups[1].Value;
                Assert.NotEmpty(terminalCode);
                Assert.Contains("\"Content\":\"" + terminalCode + "\"", hostCode);
            }
        }

        [Fact]
        public void SoftKeyPackageMissingOnSk6IsFetchedFromSk5()
        {
            // Only the sk5 host has the package, without a cwg folder, so the test expects the
            // download to fall back to sk5.
            using (var host = SoftKeyHost("2.0.0.0", "sk5.update.example/ZipFile/SoftKey.zip"))
            {
                host.Start();
                string log = host.WaitLog("WelviFen 开启服务: EVMETORKeyService", 120);
                // The logged URL keeps the sk5 host and its port. The ProxyServer setting routes
                // it to the local update server, which picks the folder by host.
                Assert.Contains("开始下载:http://sk5.update.example:8468/ZipFile/SoftKey.zip", log);
                Assert.Equal("2.0.0.0", WelviFenHost.Version(Path.Combine(host.Dir, "EVMETORKeyService.exe")));
            }
        }

        [Fact]
        public void SameSoftKeyVersionOnlineDownloadsNothing()
        {
            using (var host = SoftKeyHost("1.0.0.0", null))
            {
                host.TestMode();
                host.Start();
                string log = host.WaitLog("小时后检测");
                Assert.Contains("软锁服务 新的版本信息：1.0.0.0", log);
                Assert.DoesNotContain("开始下载", log);
                Assert.Equal("1.0.0.0", WelviFenHost.Version(Path.Combine(host.Dir, "EVMETORKeyService.exe")));
            }
        }

        /// <summary>WelviFen beside the soft-key service and a running 1.0.0.0 license service in License/.</summary>
        static WelviFenHost LicenseHost()
        {
            var host = new WelviFenHost(12351);
            host.Install("EVMETORKeyService.exe");
            // The soft-key service is only registered; only the license service in License is
            // started.
            host.Install("License/LicenseService.exe");
            Assert.True(ServiceUpdate.ServiceStart(LicenseService));
            return host;
        }

        static void AssertLicenseUpdated(WelviFenHost host)
        {
            foreach (var file in new[] { "LicenseService.exe", "ServiceConfig.exe" })
            {
                Assert.Equal("2.0.0.0", WelviFenHost.Version(Path.Combine(host.LicenseDir, file)));
                Assert.Equal("1.0.0.0", WelviFenHost.Version(Path.Combine(host.LicenseDir, "Backup", file)));
            }
            Assert.True(ServiceUpdate.ServiceIsRunning(LicenseService));
        }

        [Fact]
        public void TestModeUpdatesTheLicenseService()
        {
            using (var host = LicenseHost())
            {
                // ServiceConfig.exe runs in the background through sh, so it is live in the
                // license folder when the update arrives; the log must then name it as an
                // interrupted process.
                WelviFenHost.Run("sh", "-c \"mono " + Path.Combine(host.LicenseDir, "ServiceConfig.exe") + " &\"");
                host.Online("EVMETORLicenseUpdate", "2.0.0.0\nLicense.zip\n1.0.0.0");
                host.Package("sk6.update.example/ZipFile/License.zip", "LicenseService.exe", "ServiceConfig.exe");
                host.TestMode();
                host.Start();
                string log = host.WaitLog("已开启许可服务", 120);
                Assert.Contains("中断进程: ", log);
                Assert.Contains(Path.Combine(host.LicenseDir, "ServiceConfig.exe"), log.Substring(log.IndexOf("中断进程: ")));
                AssertLicenseUpdated(host);
            }
        }

        [Fact]
        public void PendingLicensePackageIsAppliedAtStart()
        {
            using (var host = LicenseHost())
            {
                // A zip under Upgrade is a pending local package, so no update server runs. The
                // assertion below expects the zip to be applied and the license service restarted
                // before WelviFen sends its first request.
                host.Package("Upgrade/LicenseServiceUpdate.zip", "LicenseService.exe", "ServiceConfig.exe");
                host.Start();
                string log = host.WaitLog("请求： ", 120);
                Assert.True(log.IndexOf("已开启许可服务") >= 0 && log.IndexOf("已开启许可服务") < log.IndexOf("请求： "));
                AssertLicenseUpdated(host);
            }
        }

        [Fact]
        public void LicenseUpdateThatFailsPartwayRestoresTheBackup()
        {
            using (var host = LicenseHost())
            {
                File.WriteAllText(Path.Combine(host.LicenseDir, "LicenseService.exe.config"), "<configuration />");
                host.Package("Upgrade/LicenseServiceUpdate.zip", "LicenseService.exe", "ServiceConfig.exe", "LicenseService.exe.config=<configuration />");
                host.Start();
                string log = host.WaitLog("请求： ", 120);
                Assert.Contains("许可服务备份 异常", log);
                foreach (var file in new[] { "LicenseService.exe", "ServiceConfig.exe" })
                {
                    Assert.Equal("1.0.0.0", WelviFenHost.Version(Path.Combine(host.LicenseDir, file)));
                }
                Assert.True(ServiceUpdate.ServiceIsRunning(LicenseService));
            }
        }
    }
}
