/*
 * WCF service hosted locally that relays each INFCeService call to the remote service through a
 * new client per call. It falls back to a local offline service and repository when the static
 * EmContingencia flag is set. That flag is shared by all instances and by ServicoNf's sync loop:
 * failed Autoriza and Cancela calls set it, and a successful sync clears it. When Repetidor is
 * "S", remote failures are rethrown instead of falling back. ProxyNFCeSPService changes Autoriza
 * and Cancela so that nothing is done offline.
 */
using System;
using System.Diagnostics;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using NfceServiceHost.NfceProxy;
using NFeSecurity.Core.Domain;
using NFeSecurity.Core.Domain.Repository;
using NFeSecurity.Core.Domain.Services;
using NFeSecurity.Core.Services;

namespace NfceServiceHost.Soa
{
    public class ProxyNFCeService : INFCeService
    {
        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ProxyNFCeService));
        private readonly NFCeOffLineService _svcOffLine;
        
        protected readonly bool _repetidor;
        public readonly IOffLineRepository _repOffLine;

        /// <summary>
        /// Shared by all instances and incremented atomically in SetTsRede to sample which timings
        /// are reported.
        /// </summary>
        private static int counter = 0;

        /// <summary>
        /// Static, so one value governs every request and the sync thread alike. It is read and
        /// written without locking.
        /// </summary>
        public static bool EmContingencia { get; set; }

        public ProxyNFCeService()
        {
            var rep = ConfigurationManager.AppSettings["Repetidor"];
            // Only "S", in either case, turns repeater mode on. A missing or empty value turns it
            // off.
            _repetidor = !string.IsNullOrEmpty(rep) && rep.ToUpper() == "S";

            _repOffLine = new OffLineRepository();
            _svcOffLine = new NFCeOffLineService(_repOffLine);
        }

        public void Ping()
        {
            Log.Debug("ping");
            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                nf.Ping();
            }
        }

        /// <summary>
        /// Never touches the offline store. In contingency it returns an empty status without
        /// calling the remote service, and a failure does not set contingency.
        /// </summary>
        public retStatusProt GetStatusProt(string cnpj, int serie, int numero)
        {
            if (!EmContingencia)
            {
                try
                {
                    using (var nf = FabricaServico.GetNfCeServiceClient())
                    {
                        return nf.GetStatusProt(cnpj, serie, numero);
                    }
                }
                catch (Exception ex)
                {
                    if (_repetidor)
                    {
                        throw;
                    }

                    // A repeater rethrows the exception. A local proxy reports the error as status
                    // "ERRO" instead.
                    return new retStatusProt { msg = ex.Message, status = "ERRO" };
                }
            }

            return new retStatusProt { status = "" };
        }

        public virtual retStatus Autoriza(string cnpj, string xml)
        {
            //força o contexto no main
            using (log4net.NDC.Push("Autoriza"))
            {
                // Used only for logging when the document key cannot be found in the XML.
                var chave = "<chave ?>";
                if (!string.IsNullOrWhiteSpace(xml))
                {
                    // The match includes the "NFe" prefix, so chave is "NFe" followed by 44
                    // digits.
                    var chaveM = Regex.Match(xml, @"NFe(\d{44})");
                    if (chaveM.Success) chave = chaveM.Value;
                }
                
                Log.InfoFormat("Autoriza Args: {0}, {1}, {2}", cnpj, chave, EmContingencia);

                retStatus ret = null;

                // Without a stored configuration the offline path cannot work, so the request is
                // refused even while the remote service is reachable.
                var cfg = _repOffLine.ObterConfiguracao();
                if (cfg == null)
                {
                    Log.Info("Autoriza: Não é possível uso do Proxy - sem Config OffLine");
                    return new retStatus {exMessage = "Falta ConfigOffline. Não é possível uso do Proxy!"};
                }

                if (!EmContingencia)
                {
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        using (var nf = FabricaServico.GetNfCeServiceClient())
                        {
                            ret = nf.Autoriza(cnpj, xml);
                            Log.Debug(ret.ToString());

                            // The remote side has issued the document in its own contingency.
                            // Unless FaixaInicialSerieContingencia is -1, the local range is moved
                            // to the returned series and number and saved.
                            if (ret.emContingencia && ret.statusAutorizacao == "Pendente")
                                if (cfg.FaixaInicialSerieContingencia != -1)
                                {
                                    cfg.SetFaixa(ret.serie, ret.numero);
                                    _repOffLine.PersistirConfiguracao();
                                }

                            return ret;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Autoriza - ex", ex);
                        Log.InfoFormat("Autoriza - ex: {0}", ex.Message);

                        // A local proxy swallows the exception and falls through to offline
                        // authorization below, with EmContingencia still false at that point.
                        if (_repetidor)
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        // Runs on success, on fallback and on rethrow. After an exception ret is
                        // still null, so SetTsRede reports nothing.
                        sw.Stop();
                        SetTsRede(ret, (float)sw.Elapsed.TotalSeconds);
                    }
                }

                //Contingencia
                Log.Info("Mudando para Contingencia");
                // Reached when already in contingency or after a swallowed remote failure. The
                // current flag value is passed along.
                ret = _svcOffLine.Autoriza(xml, EmContingencia);
                //Numero e Faixa pode ter mudado
                _repOffLine.PersistirConfiguracao();

                //Autorizado atraves de Contingencia, seta modo em Contingencia
                EmContingencia = true;

                Log.Debug(ret.ToString());
                return ret;
            }
        }

        /// <summary>
        /// Reports the network time only for a remote result that has an oid of 1 or more, from a
        /// local proxy that is not in contingency.
        /// </summary>
        public void SetTsRede(retStatus ret, float p)
        {
            if (EmContingencia || _repetidor) return;
            if (ret == null || ret.oid < 1) return;

            SetTsRede(ret.oid, ret.chave, p);
        }

        /// <summary>
        /// Cancelar documento SAT NFCe
        /// </summary>
        /// <param name="cnpj">cnpj Valido</param>
        /// <param name="chave">Chave NFCe, Inicia com NFe, 44 digitos</param>
        /// <param name="justificativa">Por extenso, 15 a 255 caracteres</param>
        /// <returns>Retorno status</returns>
        public virtual retStatus Cancela(string cnpj, string chave, string justificativa)
        {
            Log.InfoFormat("Cancela: {0}, {1}, {2}", cnpj, chave, EmContingencia);

            // A failed remote call switches the flag on and then cancels offline. Calls that
            // follow skip the remote service until the sync clears the flag.
            if (!EmContingencia)
            {
                try
                {
                    using (var nf = FabricaServico.GetNfCeServiceClient())
                    {
                        return nf.Cancela(cnpj, chave, justificativa);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Cancela - ex", ex);
                    Log.InfoFormat("Cancela - ex: {0}", ex.Message);
                    if (_repetidor)
                    {
                        throw;
                    }

                    EmContingencia = true;
                }
            }

            return _svcOffLine.Cancela(cnpj, chave, justificativa);
        }

        /// <summary>
        /// No offline fallback. A remote failure reaches the caller whatever the flag says.
        /// </summary>
        public string Inutiliza(string cnpj, int? serie, int? numero, string justificativa, out string detalhes)
        {
            Log.InfoFormat("Inutiliza: {0}, {1}, {2}, {3}", cnpj, serie, numero, EmContingencia);

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.Inutiliza(out detalhes, cnpj, serie, numero, justificativa);
            }
        }

        public retStatus GetStatusPorChave(string cnpj, string chave)
        {
            Log.InfoFormat("GetStatusPorChave: {0}, {1}, {2}",cnpj, chave, EmContingencia);
            
            // Offline lookup by key, with no remote call.
            if (EmContingencia)
            {
                return _svcOffLine.GetStatusDocLocal(chave); 
            }

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetStatusPorChave(cnpj, chave);
            }
        }

        public retStatus GetStatusPorOid(string cnpj, int? oid)
        {
            //Not worth, OffLine has no Oids

            Log.InfoFormat("GetStatusPorOid: {0}, {1}, {2}", cnpj, oid, EmContingencia);
            if (EmContingencia)
            {
                return new retStatus
                           {
                               exMessage = "Operação não suportada em modo OffLine. Tente mais tarde!"
                           };
            }

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetStatusPorOid(cnpj, oid);
            }
        }

        public string GetDoc(string cnpj, string chave)
        {
            Log.InfoFormat("GetDoc: {0}, {1}, {2}", cnpj, chave, EmContingencia);
            if (EmContingencia)
            {
                // Only documents stored with the ExtAut extension are found. Any other key throws.
                var arq = _repOffLine.ExistsDoc(chave, Base.ExtAut);
                if (arq != null) return _repOffLine.ObterDocumento(arq);

                throw new Exception("Documento não encontrado Off-Line");
            }

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetDoc(cnpj, chave);
            }
        }

        public string GetUrlConsulta(string cnpj)
        {
            Log.InfoFormat("GetUrlConsulta: {0}", cnpj);

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetUrlConsulta(cnpj);
            }
        }

        public string GetUrlQrCode(string cnpj, string chave)
        {
            Log.InfoFormat("GetUrlQrCode: {0}, {1}", cnpj, chave);

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetUrlQrCode(cnpj, chave);
            }
        }

        public byte[] GetQrCode(string cnpj, string chave)
        {
            Log.InfoFormat("GetQrCode: {0}, {1}", cnpj, chave);

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetQrCode(cnpj, chave);
            }
        }

        public string GetProtocoloAutorizacao(string cnpj, string chave)
        {
            Log.InfoFormat("GetProtocoloAutorizacao: {0}, {1}", cnpj, chave);

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetProtocoloAutorizacao(cnpj, chave);
            }
        }

        public string GetPrototoloCancelamento(string cnpj, string chave)
        {
            Log.InfoFormat("GetPrototoloCancelamento: {0}, {1}", cnpj, chave);

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetPrototoloCancelamento(cnpj, chave);
            }
        }

        /// <summary>
        /// Always remote. The sync loop fetches its configuration through its own client and does
        /// not go through this method.
        /// </summary>
        public ConfiguracaoOffLine ObterConfiguracaoOffLine(string cnpj)
        {
            Log.InfoFormat("ObterConfiguracaoOffLine: {0}, {1}", cnpj, EmContingencia);

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.ObterConfiguracaoOffLine(cnpj);
            }
        }

        public retStatus GetStatusPorSerieNumero(string cnpj, int? serie, int? numero)
        {
            Log.InfoFormat("GetStatusPorSerieNumero: {0}, {1}, {2}, {3}", cnpj, serie, numero, EmContingencia);

            if (EmContingencia)
            {
                // Builds the local document key from the CNPJ, "65", the serie padded to 3 digits
                // and the number padded to 9, e.g. serie 1, number 42 gives "001" then
                // "000000042"; a missing serie or number counts as 0.
                return _svcOffLine.GetStatusDocLocal(cnpj + "65" + serie.GetValueOrDefault().ToString("000") + numero.GetValueOrDefault().ToString("000000000"));
            }

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetStatusPorSerieNumero(cnpj, serie, numero);
            }
        }

        /// <summary>
        /// A local proxy reports only a sample set by percAmostraTempoRede. A call is sent when
        /// floor(n*freq) differs from floor((n-1)*freq). With 25, freq is 0.25: n=4 gives 1 against
        /// 0 and is sent, while n=5 gives 1 against 1 and is skipped, so one call in four is sent.
        /// 100 sends every call and 0 sends none. A repeater always forwards.
        /// </summary>
        public void SetTsRede(int oid, string chave, float ts)
        {
            if (!_repetidor)
            {
                var cfg = _repOffLine.ObterConfiguracao();
                if (cfg == null) return;

                var contador = System.Threading.Interlocked.Increment(ref counter);
                var freq = cfg.percAmostraTempoRede * 0.01f;
                if (((int)(contador * freq)) == ((int)((contador - 1) * freq)))
                    return;
            }

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                nf.SetTsRede(oid, chave, ts);
            }
        }

        public retStatusLocal GetStatusLocal(string cnpj)
        {
            Log.InfoFormat("GetStatusLocal: {0}", cnpj);
            var cfg = _repOffLine.ObterConfiguracao();

            // Exact comparison with the configured Cnpj. A mismatch returns before any count or
            // remote call.
            if (ConfigurationManager.AppSettings["Cnpj"] != cnpj)
            {
                return new retStatusLocal { exMessage = "CNPJ difere da Configuração" };
            }

            var qtdDocsPend = _repOffLine.ListarDocumentos().Count();
            var qtdDocsErro = _repOffLine.ListarDocsComErro().Count();

            var ret = new retStatusLocal();
           
            //Se por algum motivo for uma consulta feita no MiddleMan
            try
            {
                // A remote failure is reported only through exMessage, and ret keeps its default
                // remote fields.
                using (var nf = FabricaServico.GetNfCeServiceClient())
                {
                    ret = nf.GetStatusLocal(cnpj);
                }
            }
            catch
            {
                ret.exMessage = "Falha no acesso do Serviço Remoto";
            }

            Log.DebugFormat("Local: {0}, Msg: {1}", ret.local, ret.exMessage);

            // The remote result supplies only its contingency state, pending count and message.
            // The location label reflects this proxy's own mode, not the remote one.
            return new retStatusLocal
            {
                emContingenciaLocal = EmContingencia,
                hasConfiguracaoOffLine = cfg != null,
                local = _repetidor ? "Proxy-repeater" : "Proxy-local",
                qtdDocsErroLocal = qtdDocsErro,
                qtdDocsPendenteEnvioLocal = qtdDocsPend,
                emContingenciaRemoto = ret.emContingenciaRemoto,
                qtdDocsPendenteEnvioRemoto = ret.qtdDocsPendenteEnvioRemoto,
                exMessage = ret.exMessage,
                versao = Assembly.GetExecutingAssembly().GetName().Version.ToString()
            };
        }

        public string GetProtocolos(string cnpj, int serie, int numero)
        {
            Log.InfoFormat("GetProtocolos: {0}, {1}, {2}, {3}", cnpj, serie, numero, EmContingencia);

            // Protocol queries, exports and status by oid need the remote service, so in
            // contingency they return a fixed message instead.
            if (EmContingencia)
            {
                return "<Protocolos><Msg>Operação não suportada em modo OffLine. Tente mais tarde!</Msg></Protocolos>";
            }

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.GetProtocolos(cnpj, serie, numero);
            }
        }

        public string SolicitarExportacao(string cnpj, int ano, int mes)
        {
            if (EmContingencia)
            {
                return "Erro: Operação não suportada em modo OffLine. Tente mais tarde!";
            }

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.SolicitarExportacao(cnpj, ano, mes);
            }
        }

        public string ConsultarExportacao(string cnpj)
        {
            if (EmContingencia)
            {
                return "Erro: Operação não suportada em modo OffLine. Tente mais tarde!";
            }

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.ConsultarExportacao(cnpj);
            }
        }

        /// <summary>
        /// The hosted endpoint rejects this operation. Pending documents reach the remote service
        /// only through ServicoNf's sync, which calls the remote client directly.
        /// </summary>
        public retStatus ReceberDocPendente(string chave, string xml)
        {
            throw new NotImplementedException("Método de uso exclusivo.");
        }
    }

    /// <summary>
    /// Variant used when Sefaz is "SP". It never authorizes or cancels offline, and it skips the
    /// offline configuration check.
    /// </summary>
    public class ProxyNFCeSPService : ProxyNFCeService
    {
        public override retStatus Autoriza(string cnpj, string xml)
        {
            var chave = "<chave ?>";
            if (!string.IsNullOrWhiteSpace(xml))
            {
                var chaveM = Regex.Match(xml, @"NFe(\d{44})");
                if (chaveM.Success) chave = chaveM.Value;
            }

            Log.InfoFormat("Autoriza Args: {0}, {1}, {2}", cnpj, chave, EmContingencia);

            retStatus ret = null;

            // While the flag is set, every authorization is refused without a remote attempt,
            // until ServicoNf's sync clears it.
            if (EmContingencia)
            {
                return new retStatus {exMessage = "Operação não suportada em modo OffLine. Tente mais tarde!"};
            }

            var sw = Stopwatch.StartNew();
            try
            {
                using (var nf = FabricaServico.GetNfCeServiceClient())
                {
                    ret = nf.Autoriza(cnpj, xml);
                    return ret;
                }

            }
            catch (Exception ex)
            {
                Log.Debug("Autoriza - ex", ex);
                Log.InfoFormat("Autoriza - ex: {0}", ex.Message);

                if (_repetidor)
                {
                    throw;
                }

                // Nothing is stored locally here. The caller only gets a Pendente status carrying
                // the error text, and later calls are refused as above.
                EmContingencia = true;
                ret = new retStatus {statusAutorizacao = "Pendente", detalheAutorizacao = ex.Message};
                return ret;
            }
            finally
            {
                // EmContingencia is already true after a failure, so SetTsRede returns at once on
                // that path.
                sw.Stop();
                SetTsRede(ret, (float)sw.Elapsed.TotalSeconds);
            }
        }

        /// <summary>
        /// Cancelar documento SAT NFCe
        /// </summary>
        /// <param name="cnpj">cnpj Valido</param>
        /// <param name="chave">Chave NFCe, Inicia com NFe, 44 digitos</param>
        /// <param name="justificativa">Por extenso, 15 a 255 caracteres</param>
        /// <returns>Retorno status</returns>
        public override retStatus Cancela(string cnpj, string chave, string justificativa)
        {
            Log.InfoFormat("Cancela: {0}, {1}, {2}", cnpj, chave, EmContingencia);

            // Refused while in contingency. Remote failures are not caught here, so they reach the
            // caller and leave the flag unchanged.
            if (EmContingencia)
            {
                return new retStatus {exMessage = "Operação não suportada em modo OffLine. Tente mais tarde!" };
            }

            using (var nf = FabricaServico.GetNfCeServiceClient())
            {
                return nf.Cancela(cnpj, chave, justificativa);
            }
        }
    }
}
