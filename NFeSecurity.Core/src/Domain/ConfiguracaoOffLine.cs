using System.Collections.Generic;
using System.Linq;

namespace NFeSecurity.Core.Domain
{
    /// <summary>
    /// Offline settings handed out by the remote service, kept by XmlSerializer in
    /// ConfiguracaoOffLine.config; the last number issued in each serie is kept with them.
    /// </summary>
    public class ConfiguracaoOffLine
    {
        private bool _dirty;

        public string Cnpj { get; set; }
        public string tpAmb { get; set; }
        /// <summary>
        /// CSC id and CSC value, as "id|value".
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// -1 when there is no contingency serie range.
        /// </summary>
        public int FaixaInicialSerieContingencia { get; set; }
        /// <summary>
        /// Minutes between two syncs.
        /// </summary>
        public int TempoMinContingencia { get; set; }
        /// <summary>
        /// Percent of the network timings that are sent.
        /// </summary>
        public int percAmostraTempoRede { get; set; }
        public RespTecnico infRespTecnico { get; set; }
        public bool IndicaUfObrigaIdConsumidor { get; set; }
        public string UrlConsultaQrCode { get; set; }
        public List<UltDocSerie> UltDocSeries { get; set; } = new List<UltDocSerie>();

        /// <summary>
        /// Last number issued in the serie, 0 when the serie has none.
        /// </summary>
        public int GetFaixa(int serie)
        {
            var ult = UltDocSeries.FirstOrDefault(u => u.Serie == serie);
            return ult == null ? 0 : ult.Numero;
        }

        public void SetFaixa(int serie, int numero)
        {
            var ult = UltDocSeries.FirstOrDefault(u => u.Serie == serie);
            if (ult == null)
                UltDocSeries.Add(new UltDocSerie { Serie = serie, Numero = numero });
            else
                ult.Numero = numero;
            _dirty = true;
        }

        public IEnumerable<int> GetSeries()
        {
            return UltDocSeries.Select(u => u.Serie).ToList();
        }

        /// <summary>
        /// True once a number was set here; not kept in the file.
        /// </summary>
        public bool IsDirty()
        {
            return _dirty;
        }

        public string ObterTokenNbr()
        {
            return Token.Split('|')[0];
        }

        public string ObterTokenVal()
        {
            return Token.Split('|')[1];
        }
    }
}
