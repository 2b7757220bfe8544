/*
 * Checks ChaveDocumento on fixed 44-digit keys: that parsing a key and rebuilding it gives back
 * the same key and Id, and that CheckChave matches an ide element against the key and rejects a
 * changed number or check digit.
 */
using System.Xml.Linq;
using NFeSecurity.Core.Domain;
using Xunit;

namespace NFCeServiceHost.Tests
{
    public class ChaveDocumentoTests
    {
        /// <summary>
        /// The last digit of each key is the check digit for its remainder: 11 minus 10 gives 1,
        /// while remainders 0 and 1 both give 0.
        /// </summary>
        [Theory]
        [InlineData("35260511222333000181650010000000421123456781")] // remainder 10
        [InlineData("35260511222333000181650010000000461123456780")] // remainder 0
        [InlineData("35260511222333000181650010000000551123456780")] // remainder 1
        public void RebuiltKeyGivesBackItsCheckDigit(string chave)
        {
            var doc = new ChaveDocumento("NFe" + chave);

            Assert.Equal(chave, doc.ObterChave());
            Assert.Equal("NFe" + chave, doc.ObterId());
        }

        [Fact]
        public void CheckChaveComparesTheIdeWithTheKey()
        {
            XNamespace ns = "http://www.portalfiscal.inf.br/nfe";
            var chave = new ChaveDocumento("NFe35260511222333000181650010000000421123456781");
            var ide = new XElement(ns + "ide",
                new XElement(ns + "cUF", "35"), new XElement(ns + "cNF", "12345678"),
                new XElement(ns + "mod", "65"), new XElement(ns + "serie", "1"),
                new XElement(ns + "nNF", "42"), new XElement(ns + "dhEmi", "2026-05-17T10:00:00-03:00"),
                new XElement(ns + "tpEmis", "1"), new XElement(ns + "cDV", "1"));

            Assert.True(chave.CheckChave(ide, ns));

            // A change of nNF alone, then of cDV alone, must each make the ide disagree with the
            // key.
            ide.Element(ns + "nNF").Value = "43";
            Assert.False(chave.CheckChave(ide, ns));
            ide.Element(ns + "nNF").Value = "42";
            ide.Element(ns + "cDV").Value = "2";
            Assert.False(chave.CheckChave(ide, ns));
        }
    }
}
