/*
 * Tests the fiscal document rules directly, without the service host. They cover renumbering a
 * document when it goes offline, building QR code URLs for two layouts, and the checks the offline
 * service makes before it stores a document. The last test runs in a fresh AppDomain, so its
 * offline repository starts empty and its refusals can be checked against the stored list.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NFeSecurity.Core.Domain;
using NFeSecurity.Core.Domain.Repository;
using NFeSecurity.Core.Domain.Services;
using Xunit;

namespace NFCeServiceHost.Tests
{
    public class DocumentoFiscalTests
    {
        [Theory]
        [InlineData(-1, false, 1, 43)] // first fallback: a replacement with the next number
        [InlineData(-1, true, 1, 42)]  // already in contingency: the same number
        [InlineData(900, false, 900, 8)] // contingency serie range: its next number
        public void MudarDocumentoParaOffLineRenumbers(int faixa, bool emContingencia, int serie, int numero)
        {
            // Each case loads the same fixture. The second case shows the fixture's number is 42,
            // since going offline while already in contingency keeps that number.
            var doc = new DocumentoFiscal(XDocument.Load(Path.Combine(Ambiente.Pasta, "nfce.xml")));
            var cfg = new ConfiguracaoOffLine { FaixaInicialSerieContingencia = faixa };
            // Series 900 has 7 as its last used number. With the range starting at 900, the
            // document gets 8 and the stored value moves to 8. With -1 the document keeps its
            // series, and 900 stays at 7.
            cfg.SetFaixa(900, 7);
            var ns = doc.Xns;
            var ide = doc.Documento.Root.Element(ns + "infNFe").Element(ns + "ide");
            // An existing reference in ide lets the order check below show that dhCont and xJust
            // are inserted right after verProc, ahead of existing children, not appended.
            ide.Add(new XElement(ns + "NFref", new XElement(ns + "refNFe", "35260511222333000181650010000000411123456785")));

            doc.MudarDocumentoParaOffLine(cfg, emContingencia);

            // The key is rebuilt from the Id attribute, so the assertions see what the renumbering
            // wrote into the document.
            var chave = new ChaveDocumento(doc.Documento.Root.Element(ns + "infNFe").Attribute("Id").Value);
            Assert.Equal(serie, chave.Serie);
            Assert.Equal(numero, chave.Numero);
            Assert.Equal("9", chave.TpEmis);
            // Parsing the key again must give the same check digit, so the digit was recomputed
            // after series, number and emission type changed.
            Assert.Equal(chave.Digito, new ChaveDocumento(chave.ObterChave()).Digito);
            Assert.True(chave.CheckChave(ide, ns));
            Assert.Equal((string)ide.Element(ns + "dhEmi"), (string)ide.Element(ns + "dhCont"));
            Assert.Equal(new[] { "dhCont", "xJust", "NFref" }, ide.Element(ns + "verProc").ElementsAfterSelf().Select(e => e.Name.LocalName));
            Assert.Equal(faixa == -1 ? 7 : 8, cfg.GetFaixa(900));
        }

        [Fact]
        public void QrCodeOfAnOfflineDocumentAndOfThePre400Layout()
        {
            // The 4.00 layout gives the compact p= form with pipe-separated fields and a trailing
            // hash. The 3.10 call with the same inputs gives named query parameters, with some
            // values encoded and cHashQRCode last.
            Assert.Equal("p=35260511222333000181650010000000439123456784|2|2|17|10.00|6162633D|1|d3064517fe908224ac66a9361c96d4dfb3f64ba9",
                QrCodeNfce.computeUrl("35260511222333000181650010000000439123456784", "2", "12345678909",
                    "2026-05-17T10:00:00-03:00", "10.00", "1.80", "abc=", "000001", "CSC", "4.00"));
            Assert.Equal("chNFe=35260511222333000181650010000000421123456781&nVersao=100&tpAmb=2&cDest=12345678909" +
                "&dhEmi=323032362D30352D31375431303A30303A30302D30333A3030&vNF=10.00&vICMS=1.80&digVal=6162633D" +
                "&cIdToken=000001&cHashQRCode=f3cb3c80af35343879477773a73e9a2bbc4d04cd",
                QrCodeNfce.computeUrl("35260511222333000181650010000000421123456781", "2", "12345678909",
                    "2026-05-17T10:00:00-03:00", "10.00", "1.80", "abc=", "000001", "CSC", "3.10"));
        }

        [Fact]
        public void OfflineServiceRefusesWhatItCannotIssue()
        {
            NovoDominio.Executar(() =>
            {
                var rep = new OffLineRepository();
                // With an empty repository the service refuses before it looks at the document.
                Assert.Equal("Falta ConfigOffline. Não é possível uso do Proxy!", new NFCeOffLineService(rep).Autoriza(Ambiente.Nfce()).exMessage);
                rep.ArmazenarConfiguracao(new ConfiguracaoOffLine
                {
                    Cnpj = "11222333000181", tpAmb = "2", Token = "000001|CSC", FaixaInicialSerieContingencia = -1,
                    IndicaUfObrigaIdConsumidor = true, UrlConsultaQrCode = "http://127.0.0.1/qrcode"
                });
                var svc = new NFCeOffLineService(rep);
                var outroCnpj = new ChaveDocumento("35260511222333000181650010000000421123456781") { CnpjEmitente = "99888777000162" };

                Assert.StartsWith("Ambiente Off-line [2]", svc.Autoriza(Ambiente.Nfce(null, (ns, inf) => inf.Element(ns + "ide").Element(ns + "tpAmb").Value = "1")).exMessage);
                Assert.StartsWith("Documento inválido: Chave", svc.Autoriza(Ambiente.Nfce(null, (ns, inf) => inf.Element(ns + "ide").Element(ns + "nNF").Value = "7")).exMessage);
                // Id and cDV are both replaced, so the key check passes and only the issuer
                // comparison fails.
                Assert.StartsWith("CNPJ do documento", svc.Autoriza(Ambiente.Nfce(42, (ns, inf) =>
                {
                    inf.Attribute("Id").Value = outroCnpj.ObterId();
                    inf.Element(ns + "ide").Element(ns + "cDV").Value = outroCnpj.Digito;
                })).exMessage);
                // The stored settings say the state requires a consumer id, so a document without
                // dest is refused.
                Assert.Equal("UF exige id do consumidor", svc.Autoriza(Ambiente.Nfce(null, (ns, inf) => inf.Element(ns + "dest").Remove())).exMessage);
                Assert.StartsWith("Falha no Schema XML: ", svc.Autoriza(Ambiente.Nfce(null, (ns, inf) => inf.Element(ns + "pag").Remove())).exMessage);
                // None of the refused documents reached the store. A valid document sent
                // afterwards is accepted as pending.
                Assert.Empty(rep.ListarDocumentos());
                Assert.Equal("Pendente", svc.Autoriza(Ambiente.Nfce()).statusAutorizacao);
            });
        }
    }
}
