// Stand-in for the soft-key service EVMETORKeyService (README): on start it runs the soft-key server
// Server.exe beside it, on stop it ends it.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

public class KeyService : ServiceBase
{
    Process server;

    public KeyService()
    {
        ServiceName = "EVMETORKeyService";
    }

    protected override void OnStart(string[] args)
    {
        server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server.exe") + "\"") { UseShellExecute = false });
    }

    protected override void OnStop()
    {
        try
        {
            server.Kill();
        }
        catch { }
    }

    static void Main()
    {
        Run(new KeyService());
    }
}

[RunInstaller(true)]
public class KeyServiceInstaller : ServiceKeyInstaller
{
    public KeyServiceInstaller() : base("EVMETORKeyService")
    {
    }
}
