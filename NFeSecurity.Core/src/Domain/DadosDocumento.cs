/*
 * Reads summary values from the infNFe element of an NF-e XDocument, using the root's namespace:
 * Id, emission time, totals, recipient document, series, number, environment and version. All
 * values are read once in the constructor and never refreshed, so later edits to the XML do not
 * show up here.
 */
using System.Linq;
using System.Xml.Linq;

namespace NFeSecurity.Core.Domain
{
    public class DadosDocumento
    {
        public DadosDocumento(XDocument documento)
        {
            XNamespace ns = documento.Root.Name.Namespace;

            // A missing infNFe, ide, total or Id throws a NullReferenceException.
            Id = documento.Root.Element(ns + "infNFe").Attribute("Id").Value;
            DataEmissao = (string)documento.Root.Element(ns + "infNFe").Element(ns + "ide").Element(ns + "dhEmi");
            Valor = (string)documento.Root.Element(ns + "infNFe").Element(ns + "total").Element(ns + "ICMSTot").Element(ns + "vNF");
            ValorIcms = (string)documento.Root.Element(ns + "infNFe").Element(ns + "total").Element(ns + "ICMSTot").Element(ns + "vICMS");

            NumDocDestinatario = "";
            var usuarioNode = documento.Root.Element(ns + "infNFe").Element(ns + "dest");
            if (usuarioNode != null)
            {
                // Takes the text of the first descendant of dest, whatever its tag; a dest with no
                // children throws from First().
                NumDocDestinatario = (string)usuarioNode.Descendants().First();
            }

            // The int casts throw when serie or nNF is absent, unlike the string casts, which give
            // null.
            Serie = (int)documento.Root.Element(ns + "infNFe").Element(ns + "ide").Element(ns + "serie");
            Numero = (int)documento.Root.Element(ns + "infNFe").Element(ns + "ide").Element(ns + "nNF");
            TipoAmbiente = (string)documento.Root.Element(ns + "infNFe").Element(ns + "ide").Element(ns + "tpAmb");
            Versao = (string)documento.Root.Element(ns + "infNFe").Attribute("versao");
        }

        public string Id { get; protected set; }

        public string DataEmissao { get; protected set; }

        public string Valor { get; protected set; }

        public string ValorIcms { get; protected set; }

        public string NumDocDestinatario { get; protected set; }

        public int Serie { get; protected set; }

        public int Numero { get; protected set; }

        public string TipoAmbiente { get; protected set; }

        public string Versao { get; protected set; }
    }
}
