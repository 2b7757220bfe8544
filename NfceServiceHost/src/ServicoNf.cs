/*
 * Windows service that opens a local WCF endpoint at UrlLocal and runs a periodic sync with the
 * remote service. The endpoint serves ProxyNFCeSPService when the Sefaz setting is exactly "SP"
 * and ProxyNFCeService otherwise. The sync sends locally stored documents to the remote service
 * and refreshes the offline configuration. It also sets or clears the static
 * ProxyNFCeService.EmContingencia flag that the hosted proxies read on every request. Start is
 * reached through OnStart in service mode or through a direct IniciarProcesso call in console
 * mode. FinalizarProcesso closes the host.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Timers;
using System.Threading.Tasks;

using NFeSecurity.Core;
using NFeSecurity.Core.Domain.Repository;
using static NFeSecurity.Core.Domain.Repository.Base;
using NFeSecurity.Core.Domain.Services;
using NfceServiceHost.NfceProxy;
using NfceServiceHost.Soa;

namespace NfceServiceHost
{
    public partial class ServicoNf : ServiceBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ServicoNf));

        /// <summary>
        /// Local store used by the sync to read and save the offline configuration and to list,
        /// read and move pending document files.
        /// </summary>
        private readonly IOffLineRepository _repOffLine;

        private ServiceHost _svcHost;
        private System.Timers.Timer _timer;

        public ServicoNf()
        {
            InitializeComponent();
            _repOffLine = new OffLineRepository();
        }

        public void IniciarProcesso()
        {
            using (log4net.NDC.Push("ServicoNf.IniciarProcesso"))
            {
                // A second call closes the earlier host before a new one is opened on the same
                // URL.
                if (_svcHost != null)
                {
                    _svcHost.Close();
                }

                var sefazUF = ConfigurationManager.AppSettings["Sefaz"];
                // The Uri constructor throws if UrlLocal is missing or malformed. In service mode
                // that exception leaves OnStart.
                var localUrl = new Uri(ConfigurationManager.AppSettings["UrlLocal"]);

                log.DebugFormat("Url Local: {0}, Sefaz: {1}", localUrl, sefazUF);

                // The check is case-sensitive, so "sp", an empty value or a missing value all
                // select the general proxy.
                if (string.IsNullOrWhiteSpace(sefazUF) || sefazUF != "SP")
                    _svcHost = new ServiceHost(typeof (ProxyNFCeService), localUrl);
                else
                {
                    _svcHost = new ServiceHost(typeof(ProxyNFCeSPService), localUrl);
                }

                _svcHost.Open();

                // Only sets the first interval. The timer is not started here; the first
                // SyncRemoto run enables it in its finally block.
                _timer = new System.Timers.Timer(1 * 60000); //1 minute
                _timer.Elapsed += SyncRemoto;

                // Runs the first sync at once on a pool thread instead of waiting a full interval.
                Task.Factory.StartNew(() => SyncRemoto(null, null));

            }
        }

        public void FinalizarProcesso()
        {
            if (_svcHost == null) return;
            
            _svcHost.Close();
            _svcHost = null;
        }

        #region ServiceBase

        protected override void OnStart(string[] args)
        {
            IniciarProcesso();
        }

        protected override void OnStop()
        {
            FinalizarProcesso();
        }

        #endregion

        private void SyncRemoto(object sender, ElapsedEventArgs e)
        {
            using (log4net.NDC.Push("ServicoNf.SyncRemoto"))
            {
                // Disabling the timer while the run is in progress stops Elapsed from starting an
                // overlapping sync. The finally block enables it again, so the next run comes one
                // interval after this one ends.
                _timer.Enabled = false;

                log.Debug("Iniciando Sync...");

                NFeSecurity.Core.Domain.ConfiguracaoOffLine cfg = null;
               try
               {
                    cfg = _repOffLine.ObterConfiguracao();
                    // A new client per run, pointed at UrlRemota. If Ping fails, the exception
                    // jumps to the catch block before any document is touched.
                    using (var svc = FabricaServico.GetNfCeServiceClient())
                    {
                        var cnpj = ConfigurationManager.AppSettings["Cnpj"];
                        //Testa serviço
                        svc.Ping();

                        // No configuration is stored yet, so it is fetched from the remote service
                        // and saved before the pending documents are sent.
                        if (cfg == null)
                        {
                            log.Info("Get CfgOffLine");
                            cfg = svc.ObterConfiguracaoOffLine(cnpj);
                            _repOffLine.ArmazenarConfiguracao(cfg);
                            log.InfoFormat("Ret CfgOffLine: {0}, Amb:{1}", cfg.Cnpj, cfg.tpAmb);
                        }

                        //Processa pendencias de Normal para Contingencia
                        string arq;
                        // Sends ExtAut files first, one at a time, until GetLastDoc returns null.
                        // SendInBackGround moves each file to Enviado or Erro after the call.
                        while ((arq = _repOffLine.GetLastDoc(ExtAut)) != null)
                        {
                            SendInBackGround(cnpj, arq, svc);

                            // Each ExtAut document that gets through clears the flag, so new
                            // Autoriza requests try the remote service again.
                            if(ProxyNFCeService.EmContingencia) //Nova tentativa de sair de contingencia
                                ProxyNFCeService.EmContingencia = false;

                        }

                        // Then sends the remaining ".xml" files the same way.
                        while ((arq = _repOffLine.GetLastDoc(".xml")) != null)
                        {
                            SendInBackGround(cnpj, arq, svc);

                        }

                        //Recupera Em Contingencia e Refresh Faixa de Serie e Numero
                        log.Info("Get CfgOffLine");
                        // Fetched again on every successful run so the stored series and number
                        // ranges stay current.
                        cfg = svc.ObterConfiguracaoOffLine(cnpj);
                        log.InfoFormat("Ret CfgOffLine: {0}, Amb:{1}", cfg.Cnpj, cfg.tpAmb);
                        
                        _repOffLine.ArmazenarConfiguracao(cfg);

                        //Se conseguir comunicação
                        ProxyNFCeService.EmContingencia = false;

                        //Configura novo intervalo
                        _timer.Interval = cfg.TempoMinContingencia * 60 * 1000;
                    }
               }
               catch (Exception ex)
                {
                    // The flag is set only when a configuration exists, either stored earlier or
                    // fetched in this run. Without one, ProxyNFCeService.Autoriza refuses offline
                    // use anyway.
                    if (cfg != null)
                    {
                        ProxyNFCeService.EmContingencia = true;
                    }

                    log.ErrorFormat("Set EmContingencia: {0}, ex: {1} ", ProxyNFCeService.EmContingencia, ex.Message);
                }
                finally
               {
                   // Runs after a success or a failure. A sync that has never succeeded therefore
                   // retries every minute, the initial interval. After a success the interval is
                   // TempoMinContingencia minutes, for example 5 gives 300000 ms.
                   _timer.Enabled = true;
               }
            }
        }

        /// <summary>
        /// Runs synchronously on the sync thread. An exception from the remote call propagates to
        /// SyncRemoto and leaves the file where it is.
        /// </summary>
        private void SendInBackGround(string cnpj, string arq, NFCeServiceClient svc)
        {
            log.InfoFormat("Enviando DocPendente {0}", arq);

            var xml = _repOffLine.ObterDocumento(arq);
            // The CNPJ is sent as Base64 of its ASCII bytes, so "12" becomes "MTI=".
            var cnpjB64 = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(cnpj));
            var ret = new NFeSecurity.Core.Services.retStatus();
            
            // A file ending in ExtCan holds a cancellation, which is parsed and replayed through
            // Cancela. If parsing returns null, ret stays the freshly built retStatus and is
            // judged below like any other result.
            if (arq.EndsWith(ExtCan))
            {
                var docObj = _repOffLine.GetDocCancelamento(xml);
                if (docObj != null) ret = svc.Cancela(docObj.Cnpj, docObj.Chave, docObj.Justificativa);
            }
            else
            {
                ret = svc.ReceberDocPendente(cnpjB64, xml);
            }

            // The only test of success is a blank exMessage. With a non-blank one the file goes to
            // Erro instead of Enviado.
            if (!string.IsNullOrWhiteSpace(ret.exMessage))
            {
                log.Error("Erro ao Enviar DocPendente:" + Path.GetFileName(arq) + Environment.NewLine + ret);
                _repOffLine.MoverDocumento(arq, Destino.Erro);
            }
            else
            {
                log.Debug(ret.ToString());
                _repOffLine.MoverDocumento(arq, Destino.Enviado);
            }
        }
    }
}
