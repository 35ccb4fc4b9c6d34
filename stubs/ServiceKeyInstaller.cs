// Stand-in services' installer (README): writes and removes the service's registry key, as Windows'
// service installer does, with ImagePath and the exact ServiceName (Mono lowers key names).
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;

public abstract class ServiceKeyInstaller : Installer
{
    readonly string key;
    readonly string name;

    protected ServiceKeyInstaller(string serviceName)
    {
        name = serviceName;
        key = @"SYSTEM\ControlSet001\Services\" + serviceName;
    }

    public override void Install(IDictionary stateSaver)
    {
        using (var service = Registry.LocalMachine.CreateSubKey(key))
        {
            service.SetValue("ServiceName", name);
            service.SetValue("ImagePath", "\"" + Context.Parameters["assemblypath"] + "\"");
            service.Flush();
        }
    }

    public override void Uninstall(IDictionary savedState)
    {
        Registry.LocalMachine.DeleteSubKeyTree(key, false);
    }
}
