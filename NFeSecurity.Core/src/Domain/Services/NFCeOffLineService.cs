/*
 * Authorizes an NFC-e locally: it checks the incoming XML against the offline configuration, turns
 * it into an offline-contingency document, stores it through IOffLineRepository, and answers with
 * a pending status and a QR code URL. Checks run in a fixed order and return on the first failure,
 * before anything is changed or stored. Cancellation and status queries work only from files
 * stored by earlier authorizations, matched by key and suffix.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NFeSecurity.Core.Domain.Repository;
using NFeSecurity.Core.Services;

namespace NFeSecurity.Core.Domain.Services
{
    public class NFCeOffLineService
    {
        private readonly IOffLineRepository _offLineRepository;

        public NFCeOffLineService(IOffLineRepository offLineRepository)
        {
            _offLineRepository = offLineRepository;
        }

        public retStatus Autoriza(string xml, bool emContingencia=true)
        {
            // The XML is parsed into a DocumentoFiscal before the null-config check, so a
            // malformed document or key throws instead of returning a status.
            var configOffLine = _offLineRepository.ObterConfiguracao();
            // tratar o xml e criar o document
            var documento = new DocumentoFiscal(MontarDocumento(xml));

            // ObterConfiguracao returns null when the file is missing a token or is unreadable.
            if (configOffLine == null)
                return new retStatus { exMessage = "Falta ConfigOffline. Não é possível uso do Proxy!" };

            // tpAmb must equal the configured environment exactly, as text.
            if (documento.DadosDocumento.TipoAmbiente != configOffLine.tpAmb)
                return new retStatus { exMessage = "Ambiente Off-line ["+configOffLine.tpAmb + "], difere do Ambiente do Documento" };

            if (!documento.ChecarChave())
                return new retStatus { exMessage = "Documento inválido: Chave não corresponde à concatenação dos campos do ide ou DV errado" };

            if (configOffLine.Cnpj != documento.ChaveDocumento.CnpjEmitente)
            {
                return new retStatus { exMessage = "CNPJ do documento não corresponde ao CNPJ armazenado na Configuração Off-line do Proxy" };
            }

            if (configOffLine.IndicaUfObrigaIdConsumidor && !documento.TemIdConsumidor)
            {
                return new retStatus { exMessage = "UF exige id do consumidor", statusAutorizacao = "Erro" };
            }

            var erros = "";
            // Schema validation runs on the document as received, before the offline edits add
            // dhCont and xJust.
            bool xmlValido = documento.isDocValido(_offLineRepository.ObterPathAplicacao(), out erros);
            if (!xmlValido)
            { 
                return new retStatus { exMessage = "Falha no Schema XML: " + erros, statusAutorizacao = "Erro"};
            }

            // The key change must come before AjustarRT, whose hashCSRT is computed from the new
            // key.
            documento.MudarDocumentoParaOffLine(configOffLine, emContingencia);
            documento.AjustarRT(configOffLine);

            if (!emContingencia)
            {
                // A second copy parsed from the original xml keeps the original key, gets an
                // obsCont pointing to the new offline key, and is stored as its own "-aut.xml"
                // file beside the offline document.
                var docReferenciado = new DocumentoFiscal(MontarDocumento(xml));
                docReferenciado.SalvarChaveCanRef(documento.ChaveDocumento.ObterChave());
                docReferenciado.AjustarRT(configOffLine);
                _offLineRepository.ArmazenarDocumento(docReferenciado);
            }
            _offLineRepository.ArmazenarDocumento(documento);

            // Montar e reposnder retStatus
            string url = configOffLine.UrlConsultaQrCode;
            // The trailing '?' is dropped so the separator is not doubled: a URL that already has
            // a query gets '&', any other gets '?'.
            if (url.EndsWith("?")) url = url.Remove(url.Length - 1);

            // The digest is taken here, after every edit, so it reflects the stored content.
            string parmQr = QrCodeNfce.computeUrl(
                                       documento.ChaveDocumento.ObterChave(),
                                       documento.DadosDocumento.TipoAmbiente,
                                       documento.DadosDocumento.NumDocDestinatario,
                                       documento.DadosDocumento.DataEmissao,
                                       documento.DadosDocumento.Valor,
                                       documento.DadosDocumento.ValorIcms,
                                       documento.ObterDigitoValidador(),
                                       configOffLine.ObterTokenNbr(),
                                       configOffLine.ObterTokenVal(),
                                       documento.DadosDocumento.Versao
                                       );

            // emContingencia is always reported as true, while indicaNovo is true exactly when
            // emContingencia was false.
            return new retStatus()
                       {
                           indicaNovo = !emContingencia,
                           serie = documento.ChaveDocumento.Serie,
                           chave = documento.ChaveDocumento.ObterChave(),
                           oid = 0,
                           emContingencia = true,
                           numero = documento.ChaveDocumento.Numero,
                           statusAutorizacao = "Pendente",
                           statusCancelamento = "",
                           detalheAutorizacao = "",
                           detalheCancelamento = "",
                           numeroProtocoloAutorizacao = "",
                           urlQrCode = url + (url.Contains("?")?"&":"?")+ parmQr
                       };
        }

        /// <summary>
        /// Queues a cancellation only for a key with a stored authorization and no earlier
        /// cancellation. Otherwise the local status comes back unchanged, including the error
        /// status when no file exists.
        /// </summary>
        public retStatus Cancela(string cnpj, string chave, string justificativa)
        {
            var retStatus = GetStatusDocLocal(chave);
            if (retStatus.statusAutorizacao == "Pendente" && retStatus.statusCancelamento=="")
            {
                var docCancelamento = new DocCancelamento
                                          {
                                              Cnpj = cnpj,
                                              Chave = chave,
                                              Justificativa = justificativa
                                          };
                _offLineRepository.ArmazenaDocCan(docCancelamento);
                retStatus.statusCancelamento = "Pendente";
            }
            return retStatus;
        }

        public retStatus GetStatusDocLocal(string chave)
        {
            // Status comes from file existence alone: each existing suffix reports "Pendente", and
            // a missing one an empty string.
            var aut = _offLineRepository.ExistsDoc(chave, Base.ExtAut) != null;
            var can = _offLineRepository.ExistsDoc(chave, Base.ExtCan) != null;

            if (can || aut)
            {
                return new retStatus { chave = chave, statusAutorizacao = aut ? "Pendente" : "", statusCancelamento = can ? "Pendente" : "" };
            }
            else
                return new retStatus { exMessage = "Operação não suportada em modo OffLine. Tente mais tarde!" };
        }

        /// <summary>
        /// Writes the string through a UTF-8 StreamWriter into memory, rewinds, and loads from the
        /// start; without the rewind, Load would read from the end.
        /// </summary>
        public XDocument  MontarDocumento(string xml)
        {
            using (var fs = new MemoryStream())
            {
                using (var writer = new StreamWriter(fs))
                {
                    writer.Write(xml);
                    writer.Flush();
                    fs.Position = 0;

                    return XDocument.Load(fs);
                }
            }
        }
    }
}
