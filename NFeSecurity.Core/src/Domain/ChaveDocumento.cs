/*
 * Parses a 44-digit access key, optionally preceded by letters such as "NFe", into its fields, and
 * rebuilds the key from those fields with a check digit from Util.Modulo11. The fields are public
 * and settable, so callers can change series, number or emission type and then call ObterChave,
 * ObterId or MudarParaContingencia to get the new key and digit. CheckChave compares the parsed
 * fields with an ide element, using counter and number tag names taken from the key prefix.
 */
using System;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using NFeSecurity.Core.Infra;

namespace NFeSecurity.Core.Domain
{
    public class ChaveDocumento
    {
        /// <summary>
        /// Tag names for the numeric code and the document number inside ide, built from the key
        /// prefix; CheckChave reads them.
        /// </summary>
        private string nomeCod;
        private string nomeNro;

        public ChaveDocumento(string chaveComOuSemId)
        {
            string tipo = "NFe";
            // \w* also matches digits, so it backtracks to leave the last 44 digits of the run in
            // group 2. For "NFe" plus 44 digits, group 1 is "NFe"; for bare digits, group 1 is
            // empty and the default is kept.
            var match = Regex.Match(chaveComOuSemId, @"(\w*)(\d{44})");
            if (!match.Success) throw new Exception("Chave inválida");
            if (match.Groups[1].Success && match.Groups[1].Length > 0)
            {
                tipo = match.Groups[1].Value;
            }
            tipo = tipo.Remove(tipo.Length - 1); // remove a última letra: NFe -> NF, CTe -> CT

            // For example, prefix "CTe" gives "cCT" and "nCT", and no prefix gives "cNF" and
            // "nNF".
            nomeCod = "c" + tipo;
            nomeNro = "n" + tipo;

            var chave = match.Groups[2].Value;

            // The key is cut into fixed slices: UF 2, year-month 4, CNPJ 14, model 2, series 3,
            // number 9, emission type 1, numeric code 8, check digit 1. Series, number and code
            // become ints, so "001" is stored as 1 and GerarChave pads it back to "001".
            Uf = chave.Substring(0, 2);
            AnoMes = chave.Substring(2, 4);
            CnpjEmitente = chave.Substring(6, 14);

            Modelo = chave.Substring(20, 2);
            Serie = int.Parse(chave.Substring(22, 3));
            Numero = int.Parse(chave.Substring(25, 9));
            TpEmis = chave.Substring(34, 1);
            CodNum = int.Parse(chave.Substring(35, 8));
            Digito = chave.Substring(43, 1);
        }

        /// <summary>
        /// Assumes the NF tag names and leaves every key field unset.
        /// </summary>
        public ChaveDocumento()
        {
            nomeCod = "cNF";
            nomeNro = "nNF";
        }

        public string Uf { get; set; }

        public string AnoMes { get; set; }

        public string CnpjEmitente { get; set; }

        public string Modelo { get; set; }

        public int Serie { get; set; }

        public string Digito { get; protected set; }

        public int Numero { get; set; }

        public string TpEmis { get; set; }

        public int CodNum { get; set; }

        public string ObterChave()
        {
            return GerarChave();
        }

        public string ObterId(string prefix = "NFe")
        {
            return prefix + ObterChave();
        }

        /// <summary>
        /// Sets the new type and recomputes Digito through GerarChave. The returned key is
        /// discarded, so callers read it with ObterChave or ObterId.
        /// </summary>
        public void MudarParaContingencia(string tipo)
        {
            TpEmis = tipo;
            GerarChave();
        }

        /// <summary>
        /// Every call overwrites Digito, so ObterChave and ObterId also refresh the digit from the
        /// current fields.
        /// </summary>
        private string GerarChave()
        {
            var chave = Uf + AnoMes + CnpjEmitente + Modelo + Serie.ToString("000") + Numero.ToString("000000000") + TpEmis + CodNum.ToString("00000000");
            Digito = Util.Modulo11(chave);
            return chave + Digito;
        }

        /// <summary>
        /// The explicit int casts throw when cNF, nNF or serie is missing, and a missing dhEmi
        /// throws on Substring.
        /// </summary>
        public bool CheckChave(XElement ide, XNamespace ns)
        {
            var cUF = (string)ide.Element(ns + "cUF");
            var cNF = (int)ide.Element(ns + nomeCod);
            var mod = (string)ide.Element(ns + "mod");
            var serie = (int)ide.Element(ns + "serie");
            var nNF = (int)ide.Element(ns + nomeNro);
            var dhEmi = (string)ide.Element(ns + "dhEmi");
            var tpEmis = (string)ide.Element(ns + "tpEmis");
            var cDV = (string)ide.Element(ns + "cDV");
            // From a timestamp laid out as yyyy-MM-dd..., characters 2-3 and 5-6 give yyMM, the
            // same shape as the key's AnoMes.
            var anoMes = dhEmi.Substring(2, 2) + dhEmi.Substring(5, 2);
            var chave = Uf + AnoMes + CnpjEmitente + Modelo + Serie.ToString("000") + Numero.ToString("000000000") + TpEmis + CodNum.ToString("00000000");
            var dvCalculado = Util.Modulo11(chave);

            // True only when every ide field matches the parsed key, and cDV equals both the
            // stored digit and the digit recomputed from the current fields.
            return cUF == Uf
                && anoMes == AnoMes
                && mod == Modelo
                && serie == Serie
                && nNF == Numero
                && tpEmis == TpEmis
                && cNF == CodNum
                && cDV == Digito
                && dvCalculado == cDV;
        }
    }
}
