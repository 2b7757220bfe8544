using System;
using System.Security.Principal;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.IO;
using System.Configuration;

namespace NfceServiceHost
{
    /// <summary>
    /// Registers the service with the Service Control Manager; both installers are added in the
    /// constructor so installutil picks them up.
    /// </summary>
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        readonly ServiceProcessInstaller _processInstaller;
        readonly ServiceInstaller _serviceInstaller;

        public ProjectInstaller()
        {
            // These defaults apply when the config file has no "ServiceName" setting.
            _serviceInstaller = new ServiceInstaller
                                    {
                                        StartType = ServiceStartMode.Automatic,
                                        DisplayName = "NFCe Service Host",
                                        ServiceName = "NFCeServiceHost"
                                    };

            //Ler arquivo de config da aplicação para get ServiceDisplayName e ServiceName
            //definidos pelo usuario
            var pathToConfig = Path.Combine(Environment.CurrentDirectory, "NFCeServiceHost.exe.config");

            var filemap = new ExeConfigurationFileMap();
            filemap.ExeConfigFilename = pathToConfig;

            var userCfg = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
            // Only the presence of "ServiceName" is checked; when it is present,
            // "ServiceDisplayName" is read in the same step, and without it the display name is the
            // service name.
            if (userCfg.AppSettings.Settings["ServiceName"] != null)
            {
                _serviceInstaller.DisplayName = (userCfg.AppSettings.Settings["ServiceDisplayName"] ?? userCfg.AppSettings.Settings["ServiceName"]).Value;
                _serviceInstaller.ServiceName = userCfg.AppSettings.Settings["ServiceName"].Value;
            }
            // LocalSystem lets the service open the local HTTP endpoint and write its offline
            // documents without a user account.
            _processInstaller = new ServiceProcessInstaller
                                    {
                                        Account = ServiceAccount.LocalSystem
                                    };
            Installers.Add(_serviceInstaller);
            Installers.Add(_processInstaller);
        }
    }
}
