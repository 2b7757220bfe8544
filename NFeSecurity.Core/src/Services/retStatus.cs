namespace NFeSecurity.Core.Services
{
    /// <summary>
    /// Reply of the authorisation, cancellation and status operations.
    /// </summary>
    public class retStatus
    {
        public int oid { get; set; }
        public string chave { get; set; }
        public int serie { get; set; }
        public int numero { get; set; }
        public bool emContingencia { get; set; }
        public bool indicaNovo { get; set; }
        public string statusAutorizacao { get; set; }
        public string statusCancelamento { get; set; }
        public string detalheAutorizacao { get; set; }
        public string detalheCancelamento { get; set; }
        public string numeroProtocoloAutorizacao { get; set; }
        public string urlQrCode { get; set; }
        public string exMessage { get; set; }

        /// <summary>
        /// Joins the key, both statuses, the protocol and the error into one line; oid, serie,
        /// numero and the QR code URL are left out.
        /// </summary>
        public override string ToString()
        {
            return "chave: " + chave + " autorizacao: " + statusAutorizacao + " cancelamento: " + statusCancelamento +
                   " protocolo: " + numeroProtocoloAutorizacao + " exMessage: " + exMessage;
        }
    }
}
