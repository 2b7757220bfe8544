/*
 * Checks two pieces of host setup. One is how the service installer takes its names from the
 * application config. The other is how FabricaServico.SetProxy turns proxy settings into the
 * process-wide default web proxy. Each proxy case runs in its own AppDomain because SetProxy
 * changes static networking state.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceProcess;
using NfceServiceHost;
using NfceServiceHost.Soa;
using Xunit;

namespace NFCeServiceHost.Tests
{
    public class InstaladorTests
    {
        /// <summary>
        /// Writes a config holding only the given appSettings into a fresh temp folder and builds
        /// the installer while that folder is current. The working folder is restored and the temp
        /// folder deleted even if construction throws.
        /// </summary>
        static ServiceInstaller Instalador(string appSettings)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(dir, "NFCeServiceHost.exe.config"),
                "<configuration><appSettings>" + appSettings + "</appSettings></configuration>");
            var atual = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = dir;
                return (ServiceInstaller)new ProjectInstaller().Installers[0];
            }
            finally
            {
                Environment.CurrentDirectory = atual;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ServiceNamesComeFromTheConfigWhenServiceNameIsThere()
        {
            var com = Instalador("<add key=\"ServiceName\" value=\"NfceLoja2\" /><add key=\"ServiceDisplayName\" value=\"NFCe Loja 2\" />");
            Assert.Equal("NfceLoja2", com.ServiceName);
            Assert.Equal("NFCe Loja 2", com.DisplayName);
            // With only ServiceName set, the display name falls back to it.
            Assert.Equal("NfceLoja3", Instalador("<add key=\"ServiceName\" value=\"NfceLoja3\" />").DisplayName);

            // Without ServiceName the defaults apply, even though a display name is configured.
            var sem = Instalador("<add key=\"ServiceDisplayName\" value=\"NFCe Loja 2\" />");
            Assert.Equal("NFCeServiceHost", sem.ServiceName);
            Assert.Equal("NFCe Service Host", sem.DisplayName);
            Assert.Equal(ServiceStartMode.Automatic, sem.StartType);
        }

        [Fact]
        public void SetProxyMakesTheDefaultProxyFromTheSettings()
        {
            NovoDominio.Executar(() =>
            {
                FabricaServico.SetProxy();

                var proxy = (WebProxy)WebRequest.DefaultWebProxy;
                // The configured address, given without a slash, comes back from Uri with a
                // trailing slash.
                Assert.Equal(new Uri("http://127.0.0.1:3128/"), proxy.Address);
                Assert.False(proxy.BypassProxyOnLocal);
                var credencial = proxy.Credentials.GetCredential(proxy.Address, "Basic");
                Assert.Equal("loja", credencial.UserName);
                Assert.Equal("segredo", credencial.Password);
                Assert.Equal("REDE", credencial.Domain);
                // SetProxy also turns off the Expect: 100-continue handshake.
                Assert.False(ServicePointManager.Expect100Continue);
            }, "<add key=\"ProxyAddress\" value=\"http://127.0.0.1:3128\" /><add key=\"BypassProxyOnLocal\" value=\"false\" />" +
               "<add key=\"ProxyUser\" value=\"loja\" /><add key=\"ProxyPasswd\" value=\"segredo\" /><add key=\"ProxyDomain\" value=\"REDE\" />");

            NovoDominio.Executar(() =>
            {
                FabricaServico.SetProxy();

                var proxy = (WebProxy)WebRequest.DefaultWebProxy;
                // With no BypassProxyOnLocal or ProxyUser set, local addresses bypass the proxy
                // and no credentials are set.
                Assert.True(proxy.BypassProxyOnLocal);
                Assert.Null(proxy.Credentials);
            }, "<add key=\"ProxyAddress\" value=\"http://127.0.0.1:3128\" />");
        }
    }
}
