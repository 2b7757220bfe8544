/*
 * Wraps an NF-e XDocument together with its parsed summary and key, and applies the edits that
 * turn it into an offline-contingency document. The constructor parses DadosDocumento first and
 * then builds ChaveDocumento from its Id. Later methods change the key object and write its values
 * back into ide and the Id attribute. AjustarRT and ObterDigitoValidador both depend on the
 * current key, so their results match the stored document only after MudarDocumentoParaOffLine.
 * isDocValido checks the XML against a versioned schema found under a given base directory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using NFeSecurity.Core.Infra;

namespace NFeSecurity.Core.Domain
{
    public class DocumentoFiscal
    {
        public DocumentoFiscal(XDocument documento)
        {
            if (documento == null)
                throw new ArgumentNullException("Documento não pode ser nulo!");

            Documento = documento;

            Xns = documento.Root.Name.Namespace;
            DadosDocumento = new DadosDocumento(Documento);
            // Throws from ChaveDocumento when Id holds no 44-digit run.
            ChaveDocumento = new ChaveDocumento(DadosDocumento.Id);
        }

        public XDocument Documento { get; protected set; }

        /// <summary>
        /// Compares the key parsed from Id with the ide of the same document.
        /// </summary>
        internal bool ChecarChave()
        {
            return ChaveDocumento.CheckChave(Documento.Root.Element(Xns + "infNFe").Element(Xns + "ide"), Xns);
        }

        public XNamespace Xns { get; protected set; }

        public ChaveDocumento ChaveDocumento { get; protected set; }

        public DadosDocumento DadosDocumento { get; protected set; }

        public bool TemIdConsumidor
        {
            // The empty string DadosDocumento sets when dest is absent counts as no consumer id.
            get { return !string.IsNullOrWhiteSpace(DadosDocumento.NumDocDestinatario); }
        }

        /// <summary>
        /// Chooses the series and number, forces tpEmis to the offline code, then writes the new
        /// key values into ide and the Id attribute.
        /// </summary>
        public virtual void MudarDocumentoParaOffLine(ConfiguracaoOffLine configOffLine, bool emContingencia)
        {
            var serie = DadosDocumento.Serie;
            var numero = DadosDocumento.Numero;
            if (configOffLine.FaixaInicialSerieContingencia != -1)
            {   // usa serie e faixa de numeros de contingencia
                // When a contingency series start is configured, key series 1 maps to the start
                // itself: start 900 with series 1 gives 900, and series 2 gives 901. The next
                // number is the last used plus one (41 becomes 42) and is written back into the
                // shared config object, so the next document continues from it.
                serie = configOffLine.FaixaInicialSerieContingencia+ChaveDocumento.Serie-1;
                numero = configOffLine.GetFaixa(serie) + 1;
                configOffLine.SetFaixa(serie, numero);
            }
            else if (!emContingencia)
            {
                // Outside contingency, the original series is kept and the number goes up by one.
                // In contingency with no configured start, series and number stay as they were.
                numero++;
            }

            ChaveDocumento.Serie = serie;
            ChaveDocumento.Numero = numero;
            // Recomputes Digito, so the values written below belong to the new key.
            ChaveDocumento.MudarParaContingencia(TpEmis.OffLine);

            var ideElement = Documento.Root.Element(Xns + "infNFe").Element(Xns + "ide");
            var dhEmi = (string)ideElement.Element(Xns + "dhEmi");
            ideElement.Element(Xns + "tpEmis").Value = ChaveDocumento.TpEmis;
            ideElement.Element(Xns + "cDV").Value = ChaveDocumento.Digito;
            ideElement.Element(Xns + "serie").Value = ChaveDocumento.Serie.ToString();
            ideElement.Element(Xns + "nNF").Value = ChaveDocumento.Numero.ToString();
            // Id gets ObterId's default "NFe" prefix.
            Documento.Root.Element(Xns + "infNFe").Attribute("Id").Value = ChaveDocumento.ObterId();
            // dhCont reuses the emission time read before any change; both go right after verProc,
            // before any NFref, as the schema order expects for these two fields.
            ideElement.Element(Xns + "verProc").AddAfterSelf(
                new XElement(Xns + "dhCont", dhEmi),
                new XElement(Xns + "xJust", "Falha de comunicacao (internet) !"));
        }

        /// <summary>
        /// Returns the base64 SHA-1 digest of infNFe after C14N canonicalization, selected by the
        /// current key's Id. If the Id in the XML differs from ObterId, the selection is empty and
        /// reading OuterXml throws.
        /// </summary>
        public string ObterDigitoValidador()
        {
            var doc = new XmlDocument();
            using (var xmlReader = Documento.CreateReader())
            {
                doc.Load(xmlReader);
            }

            var manager = new XmlNamespaceManager(new NameTable());
            // The prefixes are fixed, so only a root NFe in the portalfiscal NF-e namespace
            // matches the XPath.
            manager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
            manager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            var tagSigned = doc.SelectNodes("/nfe:NFe/nfe:infNFe[@Id='" + ChaveDocumento.ObterId() + "']",
                                                     manager);

            var tagSignedXml = tagSigned[0].OuterXml;
            // Loading infNFe into its own document canonicalizes it alone, without the rest of the
            // document.
            var tagSignedDoc = new XmlDocument();
            tagSignedDoc.LoadXml(tagSignedXml);

            var transform = new XmlDsigC14NTransform();
            transform.LoadInput(tagSignedDoc);
            var s1 = transform.GetDigestedOutput(new SHA1CryptoServiceProvider());

            return Convert.ToBase64String(s1);
        }

        /// <summary>
        /// Adds infRespTec after the last child of infNFe when it is absent. When CSRT is set, it
        /// replaces idCSRT and hashCSRT with values computed for the current key.
        /// </summary>
        internal void AjustarRT(ConfiguracaoOffLine configOffLine)
        {
            if (configOffLine.infRespTecnico == null) return;

            var infNFe = Documento.Root.Element(Xns + "infNFe");

            if (infNFe.Element(Xns + "infRespTec") == null)
            {
                infNFe.LastNode.AddAfterSelf(new XElement(Xns + "infRespTec",
                    new XElement(Xns + "CNPJ", configOffLine.infRespTecnico.Cnpj),
                    new XElement(Xns + "xContato", configOffLine.infRespTecnico.xContato),
                    new XElement(Xns + "email", configOffLine.infRespTecnico.eMail),
                    new XElement(Xns + "fone", configOffLine.infRespTecnico.fone))
                   );
            }
            if (configOffLine.infRespTecnico.UfTemCSRT())
            {
                // Removing first keeps the CSRT pair from being duplicated when the method runs
                // again or the input already carries them.
                infNFe.Element(Xns + "infRespTec").Element(Xns + "idCSRT")?.Remove();
                infNFe.Element(Xns + "infRespTec").Element(Xns + "hashCSRT")?.Remove();
                // idCSRT is written with two digits (3 becomes "03") and throws if unset. hashCSRT
                // comes from Util.HashB64 over CSRT and the current key, so a later key change
                // leaves it stale.
                infNFe.Element(Xns + "infRespTec").LastNode.AddAfterSelf(
                    new XElement(Xns + "idCSRT", configOffLine.infRespTecnico.idCSRT.Value.ToString("00")),
                    new XElement(Xns + "hashCSRT", Util.HashB64(configOffLine.infRespTecnico.CSRT, ChaveDocumento.ObterChave()))
                );
            }
        }
        
        /// <summary>
        /// Records a referenced key as an obsCont with xCampo "RefCanc" inside infAdic, creating
        /// infAdic right after pag when it is missing; a missing pag throws.
        /// </summary>
        internal void SalvarChaveCanRef(String chave)
        {
            var infNFe = Documento.Root.Element(Xns + "infNFe");
            if (infNFe.Element(Xns + "infAdic") == null)
            {
                infNFe.Element(Xns + "pag").AddAfterSelf(new XElement(Xns + "infAdic"));
            }
            var infAdic = infNFe.Element(Xns + "infAdic");

            var RefCanc = new XElement(Xns + "obsCont",
                    new XAttribute("xCampo", "RefCanc"),
                    new XElement(Xns + "xTexto", chave)
                    );

            // The entry goes after infCpl, or after infAdFisco when infCpl is absent, or first
            // otherwise, so it follows those free-text fields.
            var tagAnt = infAdic.Element(Xns + "infCpl") ?? infAdic.Element(Xns + "infAdFisco");
            if ( tagAnt == null)
                infAdic.AddFirst(RefCanc);
            else
                tagAnt.AddAfterSelf(RefCanc);
        }

        /// <summary>
        /// Validates against schemas\v{versao}\NFe_v{versao}noSign.xsd under baseDiretorio; for
        /// versao "4.00" that is schemas\v4.00\NFe_v4.00noSign.xsd.
        /// </summary>
        public bool isDocValido(string baseDiretorio, out string ErrorMessage)
        {
            XNamespace ns = Documento.Root.Name.Namespace;
            var versao = (string)Documento.Root.Element(ns + "infNFe")?.Attribute("versao");
            if (string.IsNullOrWhiteSpace(versao))
            {
                ErrorMessage = "Não encontrado atributo 'versao' no documento";
                return false;
            }

            var diretorioSchema = Path.Combine(baseDiretorio, @"schemas\v" + versao);
            var arquivoSchema = Path.Combine(diretorioSchema, "NFe_v" + versao + "noSign.xsd");

            // The resolved schema path must lie under the schemas folder, so a versao whose ".."
            // segments climb out is refused before any file is opened. The trailing separator
            // stops a sibling such as "schemas2" from passing the prefix test.
            var baseSchemas = Path.GetFullPath(Path.Combine(baseDiretorio, "schemas"));
            if (!baseSchemas.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseSchemas += Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(arquivoSchema).StartsWith(baseSchemas, StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = "Atributo 'versao' inválido no documento";
                return false;
            }

            XmlSchemaSet Schemas = new XmlSchemaSet();
            Schemas.Add(ns.ToString(), arquivoSchema);

            bool value = true;
            var erros = "";
            // Every validation message is collected, each followed by "; ", instead of stopping at
            // the first one.
            Documento.Validate(Schemas, (o, e) =>
            {
                erros += e.Message + "; ";
                value = false;
            });
            // Drops the namespace phrase from the Portuguese messages to shorten them.
            ErrorMessage = erros.Replace(" no espaço para nome 'http://www.portalfiscal.inf.br/nfe'", "");
            return value;
        }
    }
}
