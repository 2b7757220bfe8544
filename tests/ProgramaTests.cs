/*
 * Runs the built host under mono-service from a throwaway folder, with its URLs taken from
 * UserAppSettings.config. It then stops the host with SIGTERM and checks the log. The remote side
 * is started in this process first, so the host's startup sync can fetch offline settings.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using NFeSecurity.Core.Services;
using Xunit;

namespace NFCeServiceHost.Tests
{
    public class ProgramaTests
    {
        /// <summary>
        /// The host as its users start it, from a folder of its own, against the stand-in.
        /// </summary>
        [Fact]
        public void MonoServiceStartsTheHostWithTheUserSettingsAndStopsOnSigterm()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Only the executable, its config, its dependencies and the logging setup are copied,
            // so the host sees nothing else of the test folder.
            foreach (var arquivo in new[] { "NFCeServiceHost.exe", "NFCeServiceHost.exe.config", "NFeSecurity.Core.dll", "log4net.dll", "Logger.xml" })
                File.Copy(Path.Combine(Ambiente.Pasta, arquivo), Path.Combine(dir, arquivo));
            const string url = "http://127.0.0.1:8741/NFCeService";
            File.WriteAllText(Path.Combine(dir, "UserAppSettings.config"), "<appSettings><add key=\"UrlLocal\" value=\"" + url +
                "\" /><add key=\"UrlRemota\" value=\"" + ConfigurationManager.AppSettings["UrlRemota"] + "\" /></appSettings>");
            Ambiente.IniciarRemoto();

            // --no-daemon keeps mono-service in the foreground, so this Process is the host itself
            // and its Id can be signalled.
            var host = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:lock NFCeServiceHost.exe") { WorkingDirectory = dir, UseShellExecute = false });
            retStatusLocal status = null;
            try
            {
                // Until the host listens and its first sync has fetched the offline settings.
                SpinWait.SpinUntil(() =>
                {
                    try
                    {
                        status = ChannelFactory<INFCeService>.CreateChannel(new BasicHttpBinding(), new EndpointAddress(url)).GetStatusLocal(Ambiente.Cnpj);
                        // A connection failure means the host is not listening yet. A reply
                        // without offline settings means the first sync has not finished.
                        return status.hasConfiguracaoOffLine;
                    }
                    catch (CommunicationException)
                    {
                        Thread.Sleep(100);
                        return false;
                    }
                }, TimeSpan.FromMinutes(1));
            }
            finally
            {
                // The host is signalled even if polling throws, so a failed poll does not leave it
                // running.
                Process.Start("kill", "-TERM " + host.Id).WaitForExit();
                Assert.True(host.WaitForExit(60000), "mono-service não parou");
            }

            Assert.Equal("Proxy-local", status.local);
            Assert.True(status.hasConfiguracaoOffLine);
            // The log must show the service-mode start, the URL read from the user settings, and
            // the stop caused by SIGTERM.
            var log = File.ReadAllText(Path.Combine(dir, "logs", "NFCeServiceHost.log"));
            Assert.Contains("Application Start (Service mode)", log);
            Assert.Contains("Url Local : " + url, log);
            Assert.Contains("Application Stop", log);
            Directory.Delete(dir, true);
        }
    }
}
