namespace NFeSecurity.Core.Services
{
    /// <summary>
    /// Reply of GetStatusLocal: the local proxy's state joined with the remote's.
    /// </summary>
    public class retStatusLocal
    {
        public string local { get; set; }
        public string versao { get; set; }
        public string exMessage { get; set; }
        public bool emContingenciaLocal { get; set; }
        public bool emContingenciaRemoto { get; set; }
        public bool hasConfiguracaoOffLine { get; set; }
        public int qtdDocsErroLocal { get; set; }
        public int qtdDocsPendenteEnvioLocal { get; set; }
        public int qtdDocsPendenteEnvioRemoto { get; set; }
    }
}
