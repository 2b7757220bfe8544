using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using NfceServiceHost;
using NFeSecurity.Core.Domain;
using NFeSecurity.Core.Services;
using Xunit;

namespace NFCeServiceHost.Tests
{
    /// <summary>
    /// The program as it runs: the stand-in of the remote service at UrlRemota, ServicoNf at
    /// UrlLocal, and a client of the local endpoint. One per AppDomain.
    /// </summary>
    static class Ambiente
    {
        public static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        static readonly ServicoNf Servico = new ServicoNf();
        static ServiceHost _remoto;
        static int _numero = 100;

        static Ambiente()
        {
            // Each run starts with an empty offline store.
            foreach (var dir in new[] { "Xml.Offline", "Xml.Enviados", "Xml.Error" })
                if (Directory.Exists(Path.Combine(Pasta, dir))) Directory.Delete(Path.Combine(Pasta, dir), true);
            File.Delete(Path.Combine(Pasta, "ConfiguracaoOffLine.config"));
        }

        public static string Cnpj
        {
            get { return ConfigurationManager.AppSettings["Cnpj"]; }
        }

        public static INFCeService Local()
        {
            return ChannelFactory<INFCeService>.CreateChannel(new BasicHttpBinding(),
                new EndpointAddress(ConfigurationManager.AppSettings["UrlLocal"]));
        }

        public static void IniciarRemoto()
        {
            if (_remoto == null) _remoto = NfceRemoto.NfceRemoto.Iniciar();
        }

        public static void PararRemoto()
        {
            if (_remoto != null) _remoto.Close();
            _remoto = null;
        }

        /// <summary>
        /// Starts the service again, as OnStart does, and waits until its first sync has ended.
        /// </summary>
        public static void Iniciar()
        {
            Servico.IniciarProcesso();
            var timer = (System.Timers.Timer)typeof(ServicoNf).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Servico);
            Assert.True(SpinWait.SpinUntil(() => timer.Enabled, TimeSpan.FromMinutes(2)), "a sync não terminou");
        }

        /// <summary>
        /// The remote up, the service started, its sync done: out of contingency.
        /// </summary>
        public static void Online()
        {
            IniciarRemoto();
            Iniciar();
        }

        public static void Parar()
        {
            Servico.FinalizarProcesso();
            PararRemoto();
        }

        public static string[] Arquivos(string pasta, string filtro = "*")
        {
            var dir = Path.Combine(Pasta, pasta);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, filtro) : new string[0];
        }

        /// <summary>
        /// tests/nfce.xml with a number of its own (or the one given), its key made to fit.
        /// </summary>
        public static string Nfce(int? numero = null, Action<XNamespace, XElement> mudar = null)
        {
            var doc = XDocument.Load(Path.Combine(Pasta, "nfce.xml"));
            var ns = doc.Root.Name.Namespace;
            var inf = doc.Root.Element(ns + "infNFe");
            var chave = new ChaveDocumento((string)inf.Attribute("Id")) { Numero = numero ?? (_numero += 10) };
            inf.Attribute("Id").Value = chave.ObterId();
            inf.Element(ns + "ide").Element(ns + "nNF").Value = chave.Numero.ToString();
            inf.Element(ns + "ide").Element(ns + "cDV").Value = chave.Digito;
            if (mudar != null) mudar(ns, inf);
            return doc.ToString();
        }
    }
}
