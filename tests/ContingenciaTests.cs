/*
 * Runs the local endpoint with the remote service stopped. Each test first goes online, so the
 * service holds offline settings from a sync, and then stops the remote, so calls fall into
 * contingency. It checks that an offline Autoriza issues a contingency replacement once and then
 * keeps the numbers, and that cancellations and queries are answered from the Xml.Offline store.
 * It also checks that a later sync moves the queued files to Xml.Enviados or Xml.Error and ends
 * contingency.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NfceServiceHost.Soa;
using NFeSecurity.Core.Infra;
using Xunit;

namespace NFCeServiceHost.Tests
{
    /// <summary>
    /// The remote stops: the local endpoint issues and keeps documents offline until a sync.
    /// </summary>
    public class ContingenciaTests
    {
        static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nfe";

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every test.
        /// </summary>
        public ContingenciaTests()
        {
            Ambiente.Online();
            Ambiente.PararRemoto();
        }

        /// <summary>
        /// Single fails the test unless exactly one authorisation file of the key is in
        /// Xml.Offline.
        /// </summary>
        static XElement Guardado(string chave)
        {
            var arquivo = Ambiente.Arquivos("Xml.Offline", chave + "-aut.xml").Single();
            return XDocument.Load(arquivo).Root.Element(Ns + "infNFe");
        }

        [Fact]
        public void OfflineAutorizaIssuesAReplacementFirstThenKeepsTheNumber()
        {
            var local = Ambiente.Local();
            var xml = Ambiente.Nfce();
            // Substring(3) drops the "NFe" prefix of the Id, leaving the 44-digit key.
            var original = XDocument.Parse(xml).Root.Element(Ns + "infNFe").Attribute("Id").Value.Substring(3);

            var ret = local.Autoriza(Ambiente.Cnpj, xml);

            Assert.Equal("Pendente", ret.statusAutorizacao);
            Assert.True(ret.emContingencia);
            Assert.True(ret.indicaNovo);
            // Key digits 25 to 33 are nNF, so the replacement takes the number after the
            // original's. Digit 34 is tpEmis, and 9 marks offline contingency.
            Assert.Equal(int.Parse(original.Substring(25, 9)) + 1, ret.numero);
            Assert.Equal('9', ret.chave[34]);
            // Only the start of the URL, up to the value field, is compared; what follows it is
            // not checked.
            Assert.StartsWith("http://127.0.0.1:8712/qrcode?p=" + ret.chave + "|2|2|17|10.00|", ret.urlQrCode);
            // The proxy's static flag shows that the local service itself switched to contingency.
            Assert.True(ProxyNFCeService.EmContingencia);

            var substituto = Guardado(ret.chave);
            Assert.Equal("9", (string)substituto.Element(Ns + "ide").Element(Ns + "tpEmis"));
            Assert.NotNull(substituto.Element(Ns + "ide").Element(Ns + "dhCont"));
            // hashCSRT is computed over the replacement's key, not the original's.
            Assert.Equal(Util.HashB64("G8063VRTNDMO886SFNK5LDUDEI24XJ22YIPO", ret.chave),
                (string)substituto.Element(Ns + "infRespTec").Element(Ns + "hashCSRT"));
            // The original document is kept as well, with an obsCont RefCanc naming the
            // replacement's key.
            var refCanc = Guardado(original).Element(Ns + "infAdic").Element(Ns + "obsCont");
            Assert.Equal("RefCanc", (string)refCanc.Attribute("xCampo"));
            Assert.Equal(ret.chave, (string)refCanc.Element(Ns + "xTexto"));

            // Once in contingency, a second call gets no replacement: indicaNovo is false and the
            // number in the XML is kept.
            var xml2 = Ambiente.Nfce();
            var segundo = local.Autoriza(Ambiente.Cnpj, xml2);
            Assert.False(segundo.indicaNovo);
            Assert.Equal((int)XDocument.Parse(xml2).Descendants(Ns + "nNF").Single(), segundo.numero);

            // An XML without emit is refused with a schema error, even offline.
            var semEmit = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce(null, (ns, inf) => inf.Element(ns + "emit").Remove()));
            Assert.StartsWith("Falha no Schema XML: ", semEmit.exMessage);
        }

        [Fact]
        public void OfflineCancelaQueuesTheCancellationOfAPendingDocument()
        {
            var local = Ambiente.Local();
            var ret = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());

            // A valid justification queues a -can.xml file for the document, while a key unknown
            // to the store gives an error instead.
            var can = local.Cancela(Ambiente.Cnpj, ret.chave, "Cliente desistiu da compra");
            Assert.Equal("Pendente", can.statusCancelamento);
            Assert.Single(Ambiente.Arquivos("Xml.Offline", ret.chave + "-can.xml"));
            Assert.NotNull(local.Cancela(Ambiente.Cnpj, new string('1', 44), "Cliente desistiu da compra").exMessage);
        }

        [Fact]
        public void OfflineQueriesAnswerFromTheStoreOrWithTheOfflineMessage()
        {
            var local = Ambiente.Local();
            var ret = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());

            Assert.Equal("Pendente", local.GetStatusPorChave(Ambiente.Cnpj, ret.chave).statusAutorizacao);
            Assert.Equal("Pendente", local.GetStatusPorSerieNumero(Ambiente.Cnpj, ret.serie, ret.numero).statusAutorizacao);
            Assert.Equal(File.ReadAllText(Ambiente.Arquivos("Xml.Offline", ret.chave + "-aut.xml").Single()), local.GetDoc(Ambiente.Cnpj, ret.chave));
            // For an unknown key, GetDoc throws a fault instead of filling exMessage.
            Assert.Throws<System.ServiceModel.FaultException>(() => Ambiente.Local().GetDoc(Ambiente.Cnpj, new string('1', 44)));
            // Lookups by oid, protocol queries and export calls can't be answered from the store,
            // so they give the offline message or an error; lookups by key and by serie and number
            // answer from the files.
            Assert.Contains("OffLine", local.GetStatusPorOid(Ambiente.Cnpj, 1).exMessage);
            Assert.Contains("OffLine", local.GetProtocolos(Ambiente.Cnpj, ret.serie, ret.numero));
            Assert.Equal("", local.GetStatusProt(Ambiente.Cnpj, ret.serie, ret.numero).status);
            Assert.StartsWith("Erro:", local.SolicitarExportacao(Ambiente.Cnpj, 2026, 5));
            Assert.StartsWith("Erro:", local.ConsultarExportacao(Ambiente.Cnpj));
            Assert.True(local.GetStatusLocal(Ambiente.Cnpj).emContingenciaLocal);
        }

        [Fact]
        public void SyncSendsThePendingDocumentsAndLeavesContingency()
        {
            var local = Ambiente.Local();
            var ret = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());
            var outro = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());
            local.Cancela(Ambiente.Cnpj, ret.chave, "Cliente desistiu da compra");
            local.Cancela(Ambiente.Cnpj, outro.chave, "curta");

            // Restarting with the remote up runs a sync, which sends the queued files.
            Ambiente.Online();

            Assert.Empty(Ambiente.Arquivos("Xml.Offline"));
            // The leading wildcard allows text before the key in the names of the moved files; the
            // refused cancellation lands in Xml.Error.
            Assert.Single(Ambiente.Arquivos("Xml.Enviados", "*" + ret.chave + "-aut.xml"));
            Assert.Single(Ambiente.Arquivos("Xml.Enviados", "*" + ret.chave + "-can.xml"));
            Assert.Single(Ambiente.Arquivos("Xml.Error", "*" + outro.chave + "-can.xml"));
            Assert.Equal("Cancelado", local.GetStatusPorChave(Ambiente.Cnpj, ret.chave).statusCancelamento);
            // With its cancellation refused, the other document stays authorised and counts as the
            // one local error.
            Assert.Equal("Autorizado", local.GetStatusPorChave(Ambiente.Cnpj, outro.chave).statusAutorizacao);
            var status = local.GetStatusLocal(Ambiente.Cnpj);
            Assert.False(status.emContingenciaLocal);
            Assert.Equal(1, status.qtdDocsErroLocal);
        }
    }
}
