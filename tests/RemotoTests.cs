/*
 * Drives the local WCF endpoint against a remote service running in the same process, one group of
 * operations per test. Each test checks that the call is forwarded and that its reply or fault
 * comes back. Remoto exposes the remote's static state, namely the recorded network timings and
 * the contingency flag. The tests read or set that state, so they cannot run in parallel.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using NfceServiceHost.Soa;
using NFeSecurity.Core.Domain;
using Xunit;
using Remoto = NfceRemoto.NfceRemoto;

namespace NFCeServiceHost.Tests
{
    /// <summary>
    /// The operations of the local endpoint that go to the remote service, online.
    /// </summary>
    public class RemotoTests
    {
        public RemotoTests()
        {
            Ambiente.Online();
        }

        [Fact]
        public void StartFetchesTheOfflineSettingsAndStopClosesTheEndpoint()
        {
            var local = Ambiente.Local();
            local.Ping();
            var status = local.GetStatusLocal(Ambiente.Cnpj);
            Assert.Equal("Proxy-local", status.local);
            Assert.True(status.hasConfiguracaoOffLine);
            Assert.False(status.emContingenciaLocal);
            Assert.Null(status.exMessage);

            Ambiente.Parar();
            // Once stopped, the local endpoint no longer accepts connections.
            Assert.ThrowsAny<CommunicationException>(() => Ambiente.Local().Ping());
        }

        [Fact]
        public void PingReachesTheRemote()
        {
            Ambiente.Local().Ping();

            // With the remote gone, the local ping reports a fault, so Ping is not answered
            // locally.
            Ambiente.PararRemoto();
            Assert.ThrowsAny<FaultException>(() => Ambiente.Local().Ping());
        }

        [Fact]
        public void AutorizaIsForwardedAndItsTimingSampled()
        {
            var local = Ambiente.Local();
            // The count is read first because earlier tests leave samples behind.
            var tempos = Remoto.TemposRede.Count;

            var ret = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());
            var outro = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());

            Assert.Null(ret.exMessage);
            Assert.Equal("Autorizado", ret.statusAutorizacao);
            Assert.False(ret.emContingencia);
            Assert.NotEmpty(ret.numeroProtocoloAutorizacao);
            Assert.StartsWith("http://127.0.0.1:8712/qrcode?p=" + ret.chave + "|2|2|1|", ret.urlQrCode);
            // percAmostraTempoRede 50: one timing of the two calls.
            Assert.Equal(tempos + 1, Remoto.TemposRede.Count);
            // Which of the two calls gets sampled is not fixed, so either key is accepted.
            Assert.Contains(Remoto.TemposRede, t => t.Item2 == ret.chave || t.Item2 == outro.chave);

            // A CNPJ other than the issuer's is refused, and the refusal does not put the proxy
            // into contingency.
            Assert.Contains("difere do emitente", local.Autoriza("99999999000191", Ambiente.Nfce()).exMessage);
            Assert.False(ProxyNFCeService.EmContingencia);
        }

        [Fact]
        public void CancelaIsForwarded()
        {
            var local = Ambiente.Local();
            var chave = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce()).chave;

            // A justification outside 15 to 255 characters is refused. Cancelling the same key
            // again is refused because it is no longer authorized.
            Assert.Contains("15 a 255", local.Cancela(Ambiente.Cnpj, chave, "curta").exMessage);
            var ret = local.Cancela(Ambiente.Cnpj, chave, "Cliente desistiu da compra");
            Assert.Equal("Cancelado", ret.statusCancelamento);
            Assert.Contains("não autorizado", local.Cancela(Ambiente.Cnpj, chave, "Cliente desistiu da compra").exMessage);
        }

        [Fact]
        public void InutilizaIsForwardedWithItsDetails()
        {
            var local = Ambiente.Local();
            var usado = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());

            // The number five past the last used one is free and gets voided. The used number is
            // rejected, with that document's key in the details.
            Assert.Equal("Inutilizado", local.Inutiliza(Ambiente.Cnpj, 1, usado.numero + 5, "Falha na numeracao do caixa", out var detalhes));
            Assert.Contains((usado.numero + 5).ToString(), detalhes);
            Assert.Equal("Rejeitado", local.Inutiliza(Ambiente.Cnpj, 1, usado.numero, "Falha na numeracao do caixa", out detalhes));
            Assert.Contains(usado.chave, detalhes);
        }

        [Fact]
        public void StatusQueriesAreForwarded()
        {
            var local = Ambiente.Local();
            var ret = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());

            // Lookup by key expects the Id form with the NFe prefix. The other lookups take the
            // oid, or the series and number, from the authorization reply.
            Assert.Equal(ret.oid, local.GetStatusPorChave(Ambiente.Cnpj, "NFe" + ret.chave).oid);
            Assert.Equal(ret.chave, local.GetStatusPorOid(Ambiente.Cnpj, ret.oid).chave);
            Assert.Equal(ret.chave, local.GetStatusPorSerieNumero(Ambiente.Cnpj, ret.serie, ret.numero).chave);
            var prot = local.GetStatusProt(Ambiente.Cnpj, ret.serie, ret.numero);
            Assert.Equal("Autorizado", prot.status);
            Assert.Equal(ret.numeroProtocoloAutorizacao, prot.msg);

            // An unknown oid comes back as a message in the reply, not as a fault.
            Assert.NotNull(local.GetStatusPorOid(Ambiente.Cnpj, 99999).exMessage);
        }

        [Fact]
        public void DocumentsUrlsQrCodeAndProtocolsAreForwarded()
        {
            var local = Ambiente.Local();
            var xml = Ambiente.Nfce();
            var ret = local.Autoriza(Ambiente.Cnpj, xml);
            local.Cancela(Ambiente.Cnpj, ret.chave, "Cliente desistiu da compra");

            Assert.Equal(xml, local.GetDoc(Ambiente.Cnpj, ret.chave));
            // An unknown key, by contrast, raises a fault.
            Assert.Throws<FaultException>(() => Ambiente.Local().GetDoc(Ambiente.Cnpj, new string('1', 44)));
            Assert.Equal("http://127.0.0.1:8712/consulta", local.GetUrlConsulta(Ambiente.Cnpj));
            Assert.Equal(ret.urlQrCode, local.GetUrlQrCode(Ambiente.Cnpj, ret.chave));
            // The QR code comes back as image bytes starting with the PNG signature.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, local.GetQrCode(Ambiente.Cnpj, ret.chave).Take(4));
            Assert.Equal(ret.numeroProtocoloAutorizacao, local.GetProtocoloAutorizacao(Ambiente.Cnpj, ret.chave));
            var cancelamento = local.GetPrototoloCancelamento(Ambiente.Cnpj, ret.chave);
            Assert.NotEmpty(cancelamento);
            // GetProtocolos returns both protocols as child elements of one XML fragment.
            var protocolos = XElement.Parse(local.GetProtocolos(Ambiente.Cnpj, ret.serie, ret.numero));
            Assert.Equal(ret.numeroProtocoloAutorizacao, (string)protocolos.Element("Autorizacao"));
            Assert.Equal(cancelamento, (string)protocolos.Element("Cancelamento"));
        }

        [Fact]
        public void ObterConfiguracaoOffLineIsForwarded()
        {
            var local = Ambiente.Local();
            var ret = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());

            var cfg = local.ObterConfiguracaoOffLine(Ambiente.Cnpj);
            Assert.Equal("2", cfg.tpAmb);
            Assert.Equal("000001", cfg.ObterTokenNbr());
            Assert.Equal(1, cfg.infRespTecnico.idCSRT);
            // The range for series 1 holds the number just authorized.
            Assert.Equal(ret.numero, cfg.GetFaixa(1));
            // Settings for an unknown CNPJ are a fault rather than a message.
            Assert.Throws<FaultException>(() => Ambiente.Local().ObterConfiguracaoOffLine("99999999000191"));
        }

        [Fact]
        public void SetTsRedeSendsOneSampleInTwo()
        {
            var tempos = Remoto.TemposRede.Count;
            for (var i = 0; i < 4; i++)
                Ambiente.Local().SetTsRede(7, "chave", 0.5f);

            // One-way calls: the remote is asked something else so that they have arrived.
            Ambiente.Local().Ping();
            // Four samples at a one-in-two rate reach the remote as two.
            Assert.Equal(tempos + 2, Remoto.TemposRede.Count);
        }

        [Fact]
        public void GetStatusLocalJoinsTheRemoteAndRefusesAnotherCnpj()
        {
            var local = Ambiente.Local();
            Remoto.EmContingencia = true;
            try
            {
                local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());
                var status = local.GetStatusLocal(Ambiente.Cnpj);
                Assert.True(status.emContingenciaRemoto);
                // The document sent while the remote is in contingency is counted as pending
                // there, while the local side stays out of contingency.
                Assert.True(status.qtdDocsPendenteEnvioRemoto >= 1);
                Assert.False(status.emContingenciaLocal);
                // The reported version is that of the host assembly.
                Assert.Equal(typeof(ProxyNFCeService).Assembly.GetName().Version.ToString(), status.versao);
            }
            finally
            {
                Remoto.EmContingencia = false;
            }

            Assert.Equal("CNPJ difere da Configuração", local.GetStatusLocal("99999999000191").exMessage);
        }

        [Fact]
        public void ExportsAreForwarded()
        {
            var local = Ambiente.Local();
            var ret = local.Autoriza(Ambiente.Cnpj, Ambiente.Nfce());

            // Requesting May 2026 returns text naming that month, and the query lists the key
            // authorized just before.
            Assert.Contains("05/2026", local.SolicitarExportacao(Ambiente.Cnpj, 2026, 5));
            Assert.Contains(ret.chave, local.ConsultarExportacao(Ambiente.Cnpj));
        }

        [Fact]
        public void ReceberDocPendenteIsRefusedOnTheLocalEndpoint()
        {
            // The local endpoint answers this operation with a fault.
            Assert.ThrowsAny<FaultException>(() => Ambiente.Local().ReceberDocPendente("chave", Ambiente.Nfce()));
        }
    }
}
