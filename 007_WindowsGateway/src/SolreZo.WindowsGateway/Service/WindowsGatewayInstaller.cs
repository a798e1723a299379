/*
 * Registers the gateway as an automatically started Windows service that runs as LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Installer used by InstallUtil (see <see cref="ServiceHelper.InstallService" />) to register the gateway service.
    /// </summary>
    [RunInstaller(true)]
    public class WindowsGatewayInstaller : Installer
    {
        public WindowsGatewayInstaller()
        {
            Installers.Add(new ServiceProcessInstaller() { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller()
            {
                ServiceName = Program.ServiceName,
                DisplayName = "SolreZo Windows Gateway",
                StartType = ServiceStartMode.Automatic,
            });
        }
    }
}
