/*
 * A plain pair of a series and its document number.
 */
namespace NFeSecurity.Core.Domain
{
    public class UltDocSerie
    {
        public int Serie { get; set; }
        public int Numero { get; set; }
    }
}
