/*
 * Declares the storage contract for offline operation: a configuration that can be read, stored
 * and persisted, and documents and cancellation records that are stored and then reached through
 * string parameters named arquivo to read, remove or move them to a Base.Destino.
 */
using System.Collections.Generic;
using NFeSecurity.Core.Domain;

namespace NFeSecurity.Core.Domain.Repository
{
    public interface IOffLineRepository
    {
        ConfiguracaoOffLine ObterConfiguracao();

        void ArmazenarConfiguracao(ConfiguracaoOffLine configuracao);

        void ArmazenarDocumento(DocumentoFiscal documento);

        void ArmazenaDocCan(DocCancelamento docCancelamento);

        IEnumerable<string> ListarDocumentos();

        IEnumerable<string> ListarDocsComErro();

        string ObterDocumento(string arquivo);

        void RemoverDocumento(string arquivo);

        void MoverDocumento(string arquivo, Base.Destino destino);

        string ObterNomeArquivoConfiguracao();

        DocCancelamento GetDocCancelamento(string conteudo);

        string ExistsDoc(string chave, string ext);

        string GetLastDoc(string ext);

        /// <summary>
        /// Takes no argument, unlike ArmazenarConfiguracao, so what it persists has to come from
        /// state the implementation already holds.
        /// </summary>
        void PersistirConfiguracao();

        string ObterPathAplicacao();
    }
}
