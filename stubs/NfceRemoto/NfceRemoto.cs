// Stand-in for the remote NFC-e service (contract NfceProxy.NFCeService) that the host calls at
// UrlRemota. It keeps in memory what it is sent and answers from that; its settings hold the CNPJ
// it serves and the offline settings it hands out.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NfceServiceHost.NfceProxy;
using NFeSecurity.Core.Domain;
using NFeSecurity.Core.Services;
using QRCoder;

namespace NfceRemoto
{
    public class NfceRemoto : NFCeService
    {
        class Documento
        {
            public int Oid;
            public DocumentoFiscal Fiscal;
            public string Xml;
            public string Status;
            public string ProtocoloAutorizacao;
            public string ProtocoloCancelamento;
            public string UrlQrCode;
        }

        static readonly object Trava = new object();
        static readonly List<Documento> Documentos = new List<Documento>();
        static readonly HashSet<string> Inutilizados = new HashSet<string>();
        static string _exportacao;
        static int _protocolo;

        public static bool EmContingencia { get; set; } = bool.Parse(Ler("EmContingencia"));

        /// <summary>
        /// The offline settings it hands out, from its settings, but for the series' numbers.
        /// </summary>
        static ConfiguracaoOffLine Configuracao()
        {
            return new ConfiguracaoOffLine
            {
                Cnpj = Ler("Cnpj"),
                tpAmb = Ler("tpAmb"),
                Token = Ler("Token"),
                FaixaInicialSerieContingencia = int.Parse(Ler("FaixaInicialSerieContingencia")),
                TempoMinContingencia = Math.Max(1, int.Parse(Ler("TempoMinContingencia"))),
                percAmostraTempoRede = int.Parse(Ler("percAmostraTempoRede")),
                IndicaUfObrigaIdConsumidor = bool.Parse(Ler("IndicaUfObrigaIdConsumidor")),
                UrlConsultaQrCode = Ler("UrlConsultaQrCode"),
                infRespTecnico = string.IsNullOrWhiteSpace(Ler("RespTecCnpj")) ? null : new RespTecnico
                {
                    Cnpj = Ler("RespTecCnpj"),
                    xContato = Ler("RespTecContato"),
                    eMail = Ler("RespTecEmail"),
                    fone = Ler("RespTecFone"),
                    idCSRT = string.IsNullOrWhiteSpace(Ler("RespTecIdCSRT")) ? (int?)null : int.Parse(Ler("RespTecIdCSRT")),
                    CSRT = Ler("RespTecCSRT")
                }
            };
        }

        /// <summary>
        /// The network timings it was sent, as oid, key and seconds.
        /// </summary>
        public static List<Tuple<int, string, float>> TemposRede { get; } = new List<Tuple<int, string, float>>();

        static string Ler(string chave)
        {
            return ConfigurationManager.AppSettings[chave];
        }

        public static ServiceHost Iniciar()
        {
            var host = new ServiceHost(typeof(NfceRemoto), new Uri(Ler("UrlRemota")));
            host.Open();
            return host;
        }

        public void Ping()
        {
        }

        public retStatus Autoriza(string cnpj, string xml)
        {
            return Receber(cnpj, xml, EmContingencia ? "Pendente" : "Autorizado");
        }

        public retStatus ReceberDocPendente(string chave, string xml)
        {
            return Receber(Encoding.ASCII.GetString(Convert.FromBase64String(chave)), xml, "Autorizado");
        }

        retStatus Receber(string cnpj, string xml, string status)
        {
            DocumentoFiscal fiscal;
            try
            {
                fiscal = new DocumentoFiscal(XDocument.Parse(xml));
            }
            catch (Exception ex)
            {
                return new retStatus { exMessage = "Documento inválido: " + ex.Message };
            }

            var chave = fiscal.ChaveDocumento;
            if (chave.ObterId() != fiscal.DadosDocumento.Id)
                return new retStatus { exMessage = "Chave inválida: " + fiscal.DadosDocumento.Id };
            if (chave.CnpjEmitente != cnpj)
                return new retStatus { exMessage = "CNPJ " + cnpj + " difere do emitente da chave" };

            lock (Trava)
            {
                if (Buscar(chave.ObterChave()) != null)
                    return new retStatus { exMessage = "Duplicidade: " + chave.ObterChave() };

                var dados = fiscal.DadosDocumento;
                var cfg = Configuracao();
                var url = cfg.UrlConsultaQrCode.TrimEnd('?') + "?" + QrCodeNfce.computeUrl(chave.ObterChave(), dados.TipoAmbiente,
                    dados.NumDocDestinatario, dados.DataEmissao, dados.Valor, dados.ValorIcms, fiscal.ObterDigitoValidador(),
                    cfg.ObterTokenNbr(), cfg.ObterTokenVal(), dados.Versao);
                var doc = new Documento { Oid = Documentos.Count + 1, Fiscal = fiscal, Xml = xml, Status = status, UrlQrCode = url };
                if (status == "Autorizado")
                    doc.ProtocoloAutorizacao = Protocolo(chave.Uf);
                Documentos.Add(doc);
                return Status(doc);
            }
        }

        static string Protocolo(string uf)
        {
            return uf + DateTime.Now.ToString("yy") + (++_protocolo).ToString("00000000000");
        }

        static Documento Buscar(string chave)
        {
            var digitos = Regex.Match(chave ?? "", @"\d{44}").Value;
            return Documentos.FirstOrDefault(d => d.Fiscal.ChaveDocumento.ObterChave() == digitos);
        }

        static Documento Buscar(int? serie, int? numero)
        {
            return Documentos.FirstOrDefault(d => d.Fiscal.ChaveDocumento.Serie == serie && d.Fiscal.ChaveDocumento.Numero == numero);
        }

        static Documento Exigir(string chave)
        {
            lock (Trava)
            {
                var doc = Buscar(chave);
                if (doc == null) throw new FaultException("Documento não encontrado: " + chave);
                return doc;
            }
        }

        static retStatus Status(Documento doc)
        {
            if (doc == null) return new retStatus { exMessage = "Documento não encontrado" };

            var chave = doc.Fiscal.ChaveDocumento;
            return new retStatus
            {
                oid = doc.Oid,
                chave = chave.ObterChave(),
                serie = chave.Serie,
                numero = chave.Numero,
                emContingencia = doc.Status == "Pendente",
                statusAutorizacao = doc.Status == "Cancelado" ? "Autorizado" : doc.Status,
                statusCancelamento = doc.Status == "Cancelado" ? "Cancelado" : "",
                detalheAutorizacao = doc.ProtocoloAutorizacao == null ? "" : "Autorizado o uso da NFC-e",
                detalheCancelamento = doc.ProtocoloCancelamento == null ? "" : "Cancelamento homologado",
                numeroProtocoloAutorizacao = doc.ProtocoloAutorizacao ?? "",
                urlQrCode = doc.UrlQrCode
            };
        }

        public retStatus Cancela(string cnpj, string chave, string justificativa)
        {
            lock (Trava)
            {
                var doc = Buscar(chave);
                if (doc == null) return new retStatus { exMessage = "Documento não encontrado: " + chave };
                if (justificativa == null || justificativa.Length < 15 || justificativa.Length > 255)
                    return new retStatus { exMessage = "Justificativa deve ter de 15 a 255 caracteres" };
                if (doc.Status != "Autorizado")
                    return new retStatus { exMessage = "Documento não autorizado: " + doc.Status };

                doc.Status = "Cancelado";
                doc.ProtocoloCancelamento = Protocolo(doc.Fiscal.ChaveDocumento.Uf);
                return Status(doc);
            }
        }

        public string Inutiliza(out string detalhes, string cnpj, int? serie, int? numero, string justificativa)
        {
            lock (Trava)
            {
                var doc = Buscar(serie, numero);
                if (doc != null)
                {
                    detalhes = "Número usado pela chave " + doc.Fiscal.ChaveDocumento.ObterChave();
                    return "Rejeitado";
                }
                if (!Inutilizados.Add(serie + "/" + numero))
                {
                    detalhes = "Serie " + serie + ", número " + numero + " já inutilizado";
                    return "Rejeitado";
                }
                detalhes = "Serie " + serie + ", número " + numero + " inutilizado";
                return "Inutilizado";
            }
        }

        public retStatus GetStatusPorChave(string cnpj, string chave)
        {
            lock (Trava) return Status(Buscar(chave));
        }

        public retStatus GetStatusPorOid(string cnpj, int? oid)
        {
            lock (Trava) return Status(Documentos.FirstOrDefault(d => d.Oid == oid));
        }

        public retStatus GetStatusPorSerieNumero(string cnpj, int? serie, int? numero)
        {
            lock (Trava) return Status(Buscar(serie, numero));
        }

        public retStatusProt GetStatusProt(string cnpj, int serie, int numero)
        {
            lock (Trava)
            {
                var doc = Buscar(serie, numero);
                if (doc == null) return new retStatusProt { status = "", msg = "Documento não encontrado" };
                return new retStatusProt { status = doc.Status, msg = doc.ProtocoloCancelamento ?? doc.ProtocoloAutorizacao };
            }
        }

        public string GetDoc(string cnpj, string chave)
        {
            return Exigir(chave).Xml;
        }

        public string GetUrlConsulta(string cnpj)
        {
            return Ler("UrlConsulta");
        }

        public string GetUrlQrCode(string cnpj, string chave)
        {
            return Exigir(chave).UrlQrCode;
        }

        public byte[] GetQrCode(string cnpj, string chave)
        {
            using (var gerador = new QRCodeGenerator())
            using (var dados = gerador.CreateQrCode(Exigir(chave).UrlQrCode, QRCodeGenerator.ECCLevel.M))
            {
                return new PngByteQRCode(dados).GetGraphic(4);
            }
        }

        public string GetProtocoloAutorizacao(string cnpj, string chave)
        {
            return Exigir(chave).ProtocoloAutorizacao;
        }

        public string GetPrototoloCancelamento(string cnpj, string chave)
        {
            return Exigir(chave).ProtocoloCancelamento;
        }

        public string GetProtocolos(string cnpj, int serie, int numero)
        {
            lock (Trava)
            {
                var doc = Buscar(serie, numero);
                if (doc == null) return new XElement("Protocolos", new XElement("Msg", "Documento não encontrado")).ToString();
                return new XElement("Protocolos",
                    new XElement("Chave", doc.Fiscal.ChaveDocumento.ObterChave()),
                    new XElement("Autorizacao", doc.ProtocoloAutorizacao),
                    new XElement("Cancelamento", doc.ProtocoloCancelamento)).ToString();
            }
        }

        public ConfiguracaoOffLine ObterConfiguracaoOffLine(string cnpj)
        {
            if (cnpj != Configuracao().Cnpj) throw new FaultException("CNPJ não atendido: " + cnpj);

            lock (Trava)
            {
                var cfg = Configuracao();
                cfg.UltDocSeries = Documentos.GroupBy(d => d.Fiscal.ChaveDocumento.Serie)
                    .Select(g => new UltDocSerie { Serie = g.Key, Numero = g.Max(d => d.Fiscal.ChaveDocumento.Numero) }).ToList();
                return cfg;
            }
        }

        public void SetTsRede(int oid, string chave, float ts)
        {
            lock (Trava) TemposRede.Add(Tuple.Create(oid, chave, ts));
        }

        public retStatusLocal GetStatusLocal(string cnpj)
        {
            lock (Trava)
            {
                return new retStatusLocal
                {
                    local = "Remoto",
                    emContingenciaRemoto = EmContingencia,
                    qtdDocsPendenteEnvioRemoto = Documentos.Count(d => d.Status == "Pendente")
                };
            }
        }

        public string SolicitarExportacao(string cnpj, int ano, int mes)
        {
            lock (Trava)
            {
                var anoMes = new DateTime(ano, mes, 1).ToString("yyMM");
                var chaves = Documentos.Select(d => d.Fiscal.ChaveDocumento)
                    .Where(c => c.CnpjEmitente == cnpj && c.AnoMes == anoMes).Select(c => c.ObterChave());
                _exportacao = mes.ToString("00") + "/" + ano + ": " + string.Join(";", chaves);
                return "Exportação solicitada: " + mes.ToString("00") + "/" + ano;
            }
        }

        public string ConsultarExportacao(string cnpj)
        {
            lock (Trava) return _exportacao ?? "Nenhuma exportação solicitada";
        }
    }
}
