using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NFeSecurity.Core.Infra;

namespace NFeSecurity.Core.Domain
{
    public class QrCodeNfce
    {
        /// <summary>
        /// Builds the QR-code query; for versao 4.00 the hash covers the parameters plus the token
        /// value, which itself is not sent.
        /// </summary>
        public static string computeUrl(string _chave, string amb, string numDocDest, string dtEmi, string vNF, string vICMS, string digVal, string tokenNbr, string tokenVal, string versaoDoc)
        {
            var chave = new ChaveDocumento(_chave);

            // Versao 4.0
            // https://www.nfe.fazenda.gov.br/portal/exibirArquivo.aspx?conteudo=tO6K7NMPaPs=
            var query = new StringBuilder();
            var digValHex = Util.ConvertStringToStringHex(digVal);
            if (versaoDoc == "4.00")
            {
                query.Append(chave.ObterChave());
                query.Append("|"); // SD p + CHAVE+
                query.Append("2"); // SD p + CHAVE+ versaoQrCode +
                query.Append("|"); // SD p + CHAVE+ versaoQrCode +
                query.Append(amb); // SD p + CHAVE+ versaoQrCode +amb
                query.Append("|"); // SD p + CHAVE+ versaoQrCode +amb
                if (chave.TpEmis == TpEmis.OffLine)
                { //OffLine
                    // dtEmi must be in yyyy-MM-dd... form; characters 8-9 are the day, e.g.
                    // "2019-05-17T..." gives "17".
                    query.Append(dtEmi.Substring(8, 2)); // SD p + CHAVE+ versaoQrCode +amb+dtemiDD  Fazer parse para isolar apenas o DIA
                    query.Append("|"); // SD p + CHAVE+ versaoQrCode +amb+ddHoje +
                    query.Append(vNF); // SD p + CHAVE+ versaoQrCode +amb+ddHoje +vNf
                    query.Append("|"); // SD p + CHAVE+ versaoQrCode +amb+ddHoje +vNf+
                    query.Append(digValHex); // SD p + CHAVE+ versaoQrCode +amb+ddHoje +vNf+vHex(dVal)
                    query.Append("|"); // SD p + CHAVE+ versaoQrCode +amb+ddHoje +vNf+vHex(dVal)+
                }
                // int.Parse drops leading zeros, e.g. token id "000001" becomes "1"; it throws
                // when the id is not numeric.
                query.Append(int.Parse(tokenNbr).ToString()); // SD p + CHAVE+ versaoQrCode +amb+ddHoje +vNf+vHexdVal+TokId sem bug do SF1C
                // Snapshot taken before the token value is appended, so the secret stays out of
                // the returned URL.
                var parametros = query.ToString();
                query.Append(tokenVal);

                var sha1 = new SHA1Managed();
                var hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(query.ToString()));
                var SHA1 = Util.ConvertByteToStringHex(hash).ToLower();

                return "p=" + parametros + "|" + SHA1;
            }
            else
            {
                // Pre-4.00 layout: date and digest value are sent hex-encoded and the hash covers
                // the token id directly followed by the token value.
                query.Append("chNFe=").Append(chave.ObterChave());
                query.Append("&nVersao=100");
                query.Append("&tpAmb=").Append(amb);
                if (!string.IsNullOrWhiteSpace(numDocDest))
                    query.Append("&cDest=").Append(numDocDest.Trim());
                var dtEmiHex = Util.ConvertStringToStringHex(dtEmi);
                query.Append("&dhEmi=").Append(dtEmiHex);
                query.Append("&vNF=").Append(vNF);
                query.Append("&vICMS=").Append(vICMS);
                query.Append("&digVal=").Append(digValHex);
                var parametros = query.ToString();
                query.Append("&cIdToken=").Append(tokenNbr).Append(tokenVal);

                var sha1 = new SHA1Managed();
                var hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(query.ToString()));
                var SHA1 = Util.ConvertByteToStringHex(hash).ToLower();

                return parametros + "&cIdToken=" + tokenNbr + "&cHashQRCode=" + SHA1;
            }
        }
    }
}
