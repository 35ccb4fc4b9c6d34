// Stand-in for the license service's configuration program ServiceConfig.exe (README): runs until ended.
using System.Threading;

static class ServiceConfig
{
    static void Main()
    {
        Thread.Sleep(Timeout.Infinite);
    }
}
