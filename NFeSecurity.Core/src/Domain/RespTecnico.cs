/*
 * Responsible-technician contact written into infRespTec; a non-blank CSRT also makes AjustarRT
 * add idCSRT and hashCSRT.
 */
namespace NFeSecurity.Core.Domain
{
    public class RespTecnico
    {
        public string Cnpj { get; set; }
        public string xContato { get; set; }
        public string eMail { get; set; }
        public string fone { get; set; }
        public int? idCSRT { get; set; }
        public string CSRT { get; set; }
        public bool UfTemCSRT()
        {
            return !string.IsNullOrWhiteSpace(this.CSRT);
        }
    }
}
