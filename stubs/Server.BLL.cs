// Stand-in for the soft-key server's library Server.BLL.dll (README): the terminal code of this machine.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class HostCode
{
    public static string Compute()
    {
        string machine = Environment.MachineName + (File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "");
        using (var md5 = MD5.Create())
        {
            return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(machine)).Take(8).Select(b => b.ToString("X2")));
        }
    }
}
