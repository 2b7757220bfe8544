/*
 * Cancellation request that the repository serializes with XmlSerializer into a key-named
 * "-can.xml" file.
 */
using System;

namespace NFeSecurity.Core.Domain
{
    [Serializable]
    public class DocCancelamento
    {
        public string Cnpj { get; set; }
        public string Chave { get; set; }
        public string Justificativa { get; set; }
        public string ChaveSubstituta { get; set; }
    }
}
