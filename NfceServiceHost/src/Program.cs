/*
 * Starts the NFC-e host either as a console program or as a Windows service, after preparing the
 * environment both modes share. It sets the working directory to the executable's folder and loads
 * log4net from Logger.xml, which log4net reloads when the file changes. It watches
 * UserAppSettings.config so that edits refresh appSettings, logs key settings, and applies proxy
 * settings through FabricaServico.SetProxy. It then runs ServicoNf. Any exception that escapes is
 * logged as fatal, and the stop entry is written after a one-second pause.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace NfceServiceHost
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field so the watcher stays reachable, and keeps raising events, for the
        /// whole life of the process.
        /// </summary>
        static FileSystemWatcher _watcher;
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Program));
        
        static void Main()
        {
            // A service process does not start in its executable's folder, so without this step
            // relative paths used later would resolve against the wrong directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            var dirBase = AppDomain.CurrentDomain.BaseDirectory;
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(dirBase, "Logger.xml")));
            
            // Edits to UserAppSettings.config in the base folder trigger FileChanged, which drops
            // the cached appSettings so the next read returns the new values.
            WatchConfigFiles(dirBase, "UserAppSettings.config");

            using (log4net.NDC.Push("NfceServiceHost.Main"))
            {
                try
                {

                    Log.InfoFormat("------- Application Start ({0}) --------", Environment.UserInteractive ? "User mode - Console" : "Service mode");

                    LogAndCheckDirs(dirBase);

                    //Configuração SetProxy
                    Soa.FabricaServico.SetProxy();

                    // True when the program is launched from a console. OnStart is never called in
                    // that case, so IniciarProcesso is called directly and ReadKey keeps the
                    // process alive.
                    if (Environment.UserInteractive)
                    {
                        var svcNf = new ServicoNf();
                        svcNf.IniciarProcesso();

                        Console.WriteLine("Pressione qualquer tecla para sair");
                        Console.ReadKey();
                    }
                    else
                    {
                        ServiceBase[] serviceToRun = new ServiceBase[] { new ServicoNf() };
                        // Blocks until the service control manager stops the service. Only then do
                        // the lines after the try block run.
                        ServiceBase.Run(serviceToRun);

                    }

                }
                catch (Exception ex)
                {
                    Log.Fatal("Falha",ex);
                }
                Thread.Sleep(1000);
                Log.Info("------- Application Stop --------");
            }
        }

        static void WatchConfigFiles(string targetDir, string filteredBy)
        {
            _watcher = new FileSystemWatcher();
            _watcher.Path = targetDir;
            _watcher.Filter = filteredBy;
            // A write or an access to the file raises Changed. One save can raise several events,
            // and each one only repeats the refresh.
            _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess;

            // Add event handler.
            _watcher.Changed += new FileSystemEventHandler(FileChanged);

            // Begin watching.
            _watcher.EnableRaisingEvents = true;
        }

        static void FileChanged(object sender, FileSystemEventArgs e)
        {
            // Runs on a watcher thread. It only clears the cached section, and the file is read
            // again on the next AppSettings access.
            ConfigurationManager.RefreshSection("appSettings");
        }
        

        /// <summary>
        /// Only writes the version, the Repetidor, UrlRemota and UrlLocal settings and the base
        /// folder to the log. No directory is checked or created here.
        /// </summary>
        static void LogAndCheckDirs(string baseDir)
        {
            using (log4net.NDC.Push("LogAndCheckDirs"))
            {
                Log.Info("Versão : " + Assembly.GetExecutingAssembly().GetName().Version);
                Log.InfoFormat("-----> Repetidor : {0} <------", ConfigurationManager.AppSettings["Repetidor"]);
                Log.InfoFormat("Url Remota: {0}", ConfigurationManager.AppSettings["UrlRemota"]);
                Log.InfoFormat("Url Local : {0}", ConfigurationManager.AppSettings["UrlLocal"]);
                Log.InfoFormat("Diretorio Base: {0}", baseDir);
            }
        }
    }
}
