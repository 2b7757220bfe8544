/*
 * Starts the program in a fresh AppDomain with altered settings in each test: no offline settings,
 * a contingency series range, the SP variant, and repeater mode. Each run gets its own ports and
 * its own copy of the test folder. This way the offline store and the static contingency flags
 * start clean.
 */
using System.IO;
using System.ServiceModel;
using NfceServiceHost.Soa;
using NFeSecurity.Core.Domain.Repository;
using Xunit;
using Remoto = NfceRemoto.NfceRemoto;

namespace NFCeServiceHost.Tests
{
    /// <summary>
    /// The program started with other settings, each in a new AppDomain on ports of its own.
    /// </summary>
    public class VariantesTests
    {
        /// <summary>
        /// The remote listens on the port after the local one, so each test takes a pair of ports.
        /// 8721, 8723, 8725 and 8727 keep the pairs apart.
        /// </summary>
        static string Portas(int porta)
        {
            return "<add key=\"UrlLocal\" value=\"http://127.0.0.1:" + porta + "/NFCeService\" />" +
                   "<add key=\"UrlRemota\" value=\"http://127.0.0.1:" + (porta + 1) + "/NFCeService\" />";
        }

        [Fact]
        public void WithoutOfflineSettingsAutorizaIsRefused()
        {
            NovoDominio.Executar(() =>
            {
                // Unlike Online, Iniciar leaves the store without offline settings here.
                Ambiente.Iniciar();

                Assert.Equal("Falta ConfigOffline. Não é possível uso do Proxy!", Ambiente.Local().Autoriza(Ambiente.Cnpj, Ambiente.Nfce()).exMessage);
                // Missing settings cause a refusal, not a switch into contingency.
                Assert.False(ProxyNFCeService.EmContingencia);
                Ambiente.Parar();
            }, Portas(8721));
        }

        [Fact]
        public void SerieRangeFollowsTheRemoteAndNumbersOfflineDocuments()
        {
            NovoDominio.Executar(() =>
            {
                Ambiente.Online();
                var local = Ambiente.Local();
                Remoto.EmContingencia = true;
                var pendente = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());
                Assert.Equal("Pendente", pendente.statusAutorizacao);
                // A document the remote queues as pending still advances the local record of
                // series 1 to its number.
                Assert.Equal(pendente.numero, new OffLineRepository().ObterConfiguracao().GetFaixa(1));

                Ambiente.PararRemoto();
                // With the remote unreachable, the proxy issues offline in series 900, starting
                // that range at 1.
                var offline = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());
                Assert.Equal(900, offline.serie);
                Assert.Equal(1, offline.numero);
                // The settings file on disk keeps both ranges: series 900 and the last number of
                // series 1.
                var arquivo = File.ReadAllText(new OffLineRepository().ObterNomeArquivoConfiguracao());
                Assert.Contains("<Serie>900</Serie>", arquivo);
                Assert.Contains("<Numero>" + pendente.numero + "</Numero>", arquivo);
                Ambiente.Parar();
            }, Portas(8723) + "<add key=\"FaixaInicialSerieContingencia\" value=\"900\" />");
        }

        [Fact]
        public void SpVariantIssuesNothingOffline()
        {
            NovoDominio.Executar(() =>
            {
                Ambiente.Online();
                Ambiente.PararRemoto();
                var local = Ambiente.Local();

                // In the SP variant the first failure gives a pending reply with details but
                // writes no offline XML, and it puts the proxy into contingency. Later issues and
                // cancellations are then refused.
                var ret = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());
                Assert.Equal("Pendente", ret.statusAutorizacao);
                Assert.NotEmpty(ret.detalheAutorizacao);
                Assert.Empty(Ambiente.Arquivos("Xml.Offline"));
                Assert.True(ProxyNFCeService.EmContingencia);
                Assert.Contains("OffLine", local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce()).exMessage);
                Assert.Contains("OffLine", local.Cancela(Ambiente.Cnpj, ret.chave, "Cliente desistiu da compra").exMessage);
                Ambiente.Parar();
            }, Portas(8725) + "<add key=\"Sefaz\" value=\"SP\" />");
        }

        [Fact]
        public void RepeaterPassesRemoteFaultsAndEveryTiming()
        {
            NovoDominio.Executar(() =>
            {
                Ambiente.Online();
                var local = Ambiente.Local();
                // The repeater reports itself as such and forwards every timing, not one in two.
                // The count is exact because this domain's remote statics start empty.
                Assert.Equal("Proxy-repeater", local.GetStatusLocal(Ambiente.Cnpj).local);
                local.SetTsRede(1, "chave", 0.5f);
                local.SetTsRede(2, "chave", 0.5f);
                local.Ping();
                Assert.Equal(2, Remoto.TemposRede.Count);

                Ambiente.PararRemoto();
                // A remote failure comes through as a fault. The repeater stores nothing offline
                // and does not enter contingency.
                Assert.ThrowsAny<FaultException>(() => local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce()));
                Assert.Empty(Ambiente.Arquivos("Xml.Offline"));
                Assert.False(ProxyNFCeService.EmContingencia);
                Ambiente.Parar();
            }, Portas(8727) + "<add key=\"Repetidor\" value=\"s\" />");
        }
    }
}
