/*
 * Starts WelviFen under mono-service and checks through its log that it reports the soft-key port
 * from Server.exe.config and logs its end when stopped. A configured port of 4999, below 5000,
 * must fall back to 11108.
 */
using Xunit;

namespace WelviFen.Tests
{
    public class StartStopTests
    {
        [Fact]
        public void StartsWithThePortOfItsSettingsAndStops()
        {
            using (var host = new WelviFenHost(12345))
            {
                host.Start();
                host.WaitLog("自动更新服务 工作中......");
                host.WaitLog("自动更新服务 软锁服务端口号：12345");
                host.Stop();
                host.WaitLog("自动更新服务 结束");
            }
        }

        [Fact]
        public void PortBelow5000FallsBackTo11108()
        {
            using (var host = new WelviFenHost(4999))
            {
                host.Start();
                host.WaitLog("自动更新服务 软锁服务端口号：11108");
            }
        }
    }
}
