// Stand-in for System.Configuration.Install.AssemblyInstaller (compiled into WelviFen.exe on Linux
// only; Mono's runs none of the target's installers): runs the [RunInstaller(true)] installers of
// the assembly at Path.
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace System.Configuration.Install
{
    public class AssemblyInstaller : IDisposable
    {
        public string Path { get; set; }

        /// <summary>
        /// This stub never reads UseNewContext and always gives each installer a fresh
        /// InstallContext holding only assemblypath. The library class instead consults the
        /// property when deciding whether to create a new context.
        /// </summary>
        public bool UseNewContext { get; set; }

        Installer[] installers;

        Installer[] Installers()
        {
            if (installers != null)
            {
                return installers;
            }
            var found = Assembly.LoadFrom(Path).GetTypes()
                .Where(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller))
                .Select(t => (Installer)Activator.CreateInstance(t)).ToArray();
            if (found.Length == 0)
            {
                throw new InvalidOperationException("No public installers with the RunInstallerAttribute.Yes attribute could be found in " + Path + ".");
            }
            foreach (var installer in found)
            {
                installer.Context = new InstallContext();
                installer.Context.Parameters["assemblypath"] = Path;
            }
            return installers = found;
        }

        public void Install(IDictionary stateSaver)
        {
            foreach (var installer in Installers())
            {
                installer.Install(stateSaver);
            }
        }

        public void Commit(IDictionary savedState)
        {
            foreach (var installer in Installers())
            {
                installer.Commit(savedState);
            }
        }

        public void Uninstall(IDictionary savedState)
        {
            foreach (var installer in Installers())
            {
                installer.Uninstall(savedState);
            }
        }

        public void Dispose()
        {
        }
    }
}
