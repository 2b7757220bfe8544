namespace NfceServiceHost.NfceProxy {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class NFCeServiceClient : System.ServiceModel.ClientBase<NFCeService>, NFCeService {

        public NFCeServiceClient() {
        }

        public NFCeServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }

        public NFCeServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }

        public NFCeServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }

        public NFCeServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        public void Ping() {
            base.Channel.Ping();
        }

        public NFeSecurity.Core.Services.retStatusProt GetStatusProt(string cnpj, int serie, int numero) {
            return base.Channel.GetStatusProt(cnpj, serie, numero);
        }

        public NFeSecurity.Core.Services.retStatus Autoriza(string cnpj, string xml) {
            return base.Channel.Autoriza(cnpj, xml);
        }

        public NFeSecurity.Core.Services.retStatus Cancela(string cnpj, string chave, string justificativa) {
            return base.Channel.Cancela(cnpj, chave, justificativa);
        }

        public string Inutiliza(out string detalhes, string cnpj, System.Nullable<int> serie, System.Nullable<int> numero, string justificativa) {
            return base.Channel.Inutiliza(out detalhes, cnpj, serie, numero, justificativa);
        }

        public NFeSecurity.Core.Services.retStatus GetStatusPorChave(string cnpj, string chave) {
            return base.Channel.GetStatusPorChave(cnpj, chave);
        }

        public NFeSecurity.Core.Services.retStatus GetStatusPorOid(string cnpj, System.Nullable<int> oid) {
            return base.Channel.GetStatusPorOid(cnpj, oid);
        }

        public string GetDoc(string cnpj, string chave) {
            return base.Channel.GetDoc(cnpj, chave);
        }

        public string GetUrlConsulta(string cnpj) {
            return base.Channel.GetUrlConsulta(cnpj);
        }

        public string GetUrlQrCode(string cnpj, string chave) {
            return base.Channel.GetUrlQrCode(cnpj, chave);
        }

        public byte[] GetQrCode(string cnpj, string chave) {
            return base.Channel.GetQrCode(cnpj, chave);
        }

        public string GetProtocoloAutorizacao(string cnpj, string chave) {
            return base.Channel.GetProtocoloAutorizacao(cnpj, chave);
        }

        public string GetPrototoloCancelamento(string cnpj, string chave) {
            return base.Channel.GetPrototoloCancelamento(cnpj, chave);
        }

        public NFeSecurity.Core.Domain.ConfiguracaoOffLine ObterConfiguracaoOffLine(string cnpj) {
            return base.Channel.ObterConfiguracaoOffLine(cnpj);
        }

        public NFeSecurity.Core.Services.retStatus GetStatusPorSerieNumero(string cnpj, System.Nullable<int> serie, System.Nullable<int> numero) {
            return base.Channel.GetStatusPorSerieNumero(cnpj, serie, numero);
        }

        public void SetTsRede(int oid, string chave, float ts) {
            base.Channel.SetTsRede(oid, chave, ts);
        }

        public NFeSecurity.Core.Services.retStatusLocal GetStatusLocal(string cnpj) {
            return base.Channel.GetStatusLocal(cnpj);
        }

        public string GetProtocolos(string cnpj, int serie, int numero) {
            return base.Channel.GetProtocolos(cnpj, serie, numero);
        }

        public string SolicitarExportacao(string cnpj, int ano, int mes) {
            return base.Channel.SolicitarExportacao(cnpj, ano, mes);
        }

        public string ConsultarExportacao(string cnpj) {
            return base.Channel.ConsultarExportacao(cnpj);
        }

        public NFeSecurity.Core.Services.retStatus ReceberDocPendente(string chave, string xml) {
            return base.Channel.ReceberDocPendente(chave, xml);
        }
    }
}
