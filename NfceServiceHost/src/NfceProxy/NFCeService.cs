namespace NfceServiceHost.NfceProxy {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://fiscal-docs.example/", ConfigurationName="NfceProxy.NFCeService")]
    public interface NFCeService {

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/Ping", ReplyAction="http://fiscal-docs.example/NFCeService/PingResponse")]
        void Ping();

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetStatusProt", ReplyAction="http://fiscal-docs.example/NFCeService/GetStatusProtResponse")]
        NFeSecurity.Core.Services.retStatusProt GetStatusProt(string cnpj, int serie, int numero);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/Autoriza", ReplyAction="http://fiscal-docs.example/NFCeService/AutorizaResponse")]
        NFeSecurity.Core.Services.retStatus Autoriza(string cnpj, string xml);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/Cancela", ReplyAction="http://fiscal-docs.example/NFCeService/CancelaResponse")]
        NFeSecurity.Core.Services.retStatus Cancela(string cnpj, string chave, string justificativa);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/Inutiliza", ReplyAction="http://fiscal-docs.example/NFCeService/InutilizaResponse")]
        string Inutiliza(out string detalhes, string cnpj, System.Nullable<int> serie, System.Nullable<int> numero, string justificativa);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetStatusPorChave", ReplyAction="http://fiscal-docs.example/NFCeService/GetStatusPorChaveResponse")]
        NFeSecurity.Core.Services.retStatus GetStatusPorChave(string cnpj, string chave);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetStatusPorOid", ReplyAction="http://fiscal-docs.example/NFCeService/GetStatusPorOidResponse")]
        NFeSecurity.Core.Services.retStatus GetStatusPorOid(string cnpj, System.Nullable<int> oid);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetDoc", ReplyAction="http://fiscal-docs.example/NFCeService/GetDocResponse")]
        string GetDoc(string cnpj, string chave);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetUrlConsulta", ReplyAction="http://fiscal-docs.example/NFCeService/GetUrlConsultaResponse")]
        string GetUrlConsulta(string cnpj);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetUrlQrCode", ReplyAction="http://fiscal-docs.example/NFCeService/GetUrlQrCodeResponse")]
        string GetUrlQrCode(string cnpj, string chave);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetQrCode", ReplyAction="http://fiscal-docs.example/NFCeService/GetQrCodeResponse")]
        byte[] GetQrCode(string cnpj, string chave);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetProtocoloAutorizacao", ReplyAction="http://fiscal-docs.example/NFCeService/GetProtocoloAutorizacaoResponse")]
        string GetProtocoloAutorizacao(string cnpj, string chave);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetPrototoloCancelamento", ReplyAction="http://fiscal-docs.example/NFCeService/GetPrototoloCancelamentoResponse")]
        string GetPrototoloCancelamento(string cnpj, string chave);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/ObterConfiguracaoOffLine", ReplyAction="http://fiscal-docs.example/NFCeService/ObterConfiguracaoOffLineResponse")]
        NFeSecurity.Core.Domain.ConfiguracaoOffLine ObterConfiguracaoOffLine(string cnpj);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetStatusPorSerieNumero", ReplyAction="http://fiscal-docs.example/NFCeService/GetStatusPorSerieNumeroResponse")]
        NFeSecurity.Core.Services.retStatus GetStatusPorSerieNumero(string cnpj, System.Nullable<int> serie, System.Nullable<int> numero);

        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://fiscal-docs.example/NFCeService/SetTsRede")]
        void SetTsRede(int oid, string chave, float ts);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetStatusLocal", ReplyAction="http://fiscal-docs.example/NFCeService/GetStatusLocalResponse")]
        NFeSecurity.Core.Services.retStatusLocal GetStatusLocal(string cnpj);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/GetProtocolos", ReplyAction="http://fiscal-docs.example/NFCeService/GetProtocolosResponse")]
        string GetProtocolos(string cnpj, int serie, int numero);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/SolicitarExportacao", ReplyAction="http://fiscal-docs.example/NFCeService/SolicitarExportacaoResponse")]
        string SolicitarExportacao(string cnpj, int ano, int mes);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/ConsultarExportacao", ReplyAction="http://fiscal-docs.example/NFCeService/ConsultarExportacaoResponse")]
        string ConsultarExportacao(string cnpj);

        [System.ServiceModel.OperationContractAttribute(Action="http://fiscal-docs.example/NFCeService/ReceberDocPendente", ReplyAction="http://fiscal-docs.example/NFCeService/ReceberDocPendenteResponse")]
        NFeSecurity.Core.Services.retStatus ReceberDocPendente(string chave, string xml);
    }
}
