/*
 * Defines the WCF contract that clients call for fiscal document operations. Apart from Ping,
 * every operation takes identifying values such as a cnpj, a chave, an oid or a serie and numero,
 * and returns a status object, a string or raw bytes. All operations are request-reply except
 * SetTsRede, which is one-way.
 */
using System.ServiceModel;
using NFeSecurity.Core.Domain;

namespace NFeSecurity.Core.Services
{
    /// <summary>
    /// Namespace and Name form the contract's identity on the wire, so changing either breaks
    /// clients generated against it.
    /// </summary>
    [ServiceContractAttribute(Namespace = "http://fiscal.example/", Name = "NFCeService")]
    public interface INFCeService
    {
        [OperationContract]
        void Ping();
        
        [OperationContract]
        retStatusProt GetStatusProt(string cnpj, int serie, int numero);
        
        [OperationContract]
        retStatus Autoriza(string cnpj, string xml);

        [OperationContract]
        retStatus Cancela(string cnpj, string chave, string justificativa);

        [OperationContract]
        string Inutiliza(string cnpj, int? serie, int? numero, string justificativa, out string detalhes);

        [OperationContract]
        retStatus GetStatusPorChave(string cnpj, string chave);

        [OperationContract]
        retStatus GetStatusPorOid(string cnpj, int? oid);

        [OperationContract]
        string GetDoc(string cnpj, string chave);

        [OperationContract]
        string GetUrlConsulta(string cnpj);

        [OperationContract]
        string GetUrlQrCode(string cnpj, string chave);

        [OperationContract]
        byte[] GetQrCode(string cnpj, string chave);

        [OperationContract]
        string GetProtocoloAutorizacao(string cnpj, string chave);

        [OperationContract]
        string GetPrototoloCancelamento(string cnpj, string chave);

        [OperationContract]
        ConfiguracaoOffLine ObterConfiguracaoOffLine(string cnpj);

        [OperationContract]
        retStatus GetStatusPorSerieNumero(string cnpj, int? serie, int? numero);

        /// <summary>
        /// The caller does not wait for a reply and gets no fault back. WCF requires a one-way
        /// operation to return void.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SetTsRede(int oid, string chave, float ts);

        [OperationContract]
        retStatusLocal GetStatusLocal(string cnpj);

        [OperationContract]
        string GetProtocolos(string cnpj, int serie, int numero);

        [OperationContract]
        string SolicitarExportacao(string cnpj, int ano, int mes);

        [OperationContract]
        string ConsultarExportacao(string cnpj);

        /// <summary>
        /// The only operation besides Ping that takes no cnpj.
        /// </summary>
        [OperationContract]
        retStatus ReceberDocPendente(string chave, string xml);
    }
}
