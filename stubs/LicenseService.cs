// Stand-in for the license service EVMETORLicenseService (README): a service that runs until stopped.
using System.ComponentModel;
using System.ServiceProcess;

public class LicenseService : ServiceBase
{
    public LicenseService()
    {
        ServiceName = "EVMETORLicenseService";
    }

    static void Main()
    {
        Run(new LicenseService());
    }
}

[RunInstaller(true)]
public class LicenseServiceInstaller : ServiceKeyInstaller
{
    public LicenseServiceInstaller() : base("EVMETORLicenseService")
    {
    }
}
